using System;
using System.Collections.Generic;
using MelneRenLocal;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Tags;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.AI.Systems.Modifiers;
using Unity.Entities;
using Unity.Jobs;
using Unity.Mathematics;
using UnityEngine;

/// <summary>
/// Stateless checks for whether a locked target may be kept and whether a position jump counts as a
/// sudden move.
/// </summary>
internal static class ArenaTargetLockPolicy
{
    /// <summary>
    /// Equality counts as in range, so an effective distance of 3.0 against a range of 3.0 keeps
    /// the target; a dead target is always dropped.
    /// </summary>
    internal static bool CanKeepTarget(bool alive, float attackRange, float effectiveDistance)
    {
        return alive && effectiveDistance <= attackRange;
    }

    /// <summary>
    /// The threshold is deltaTime * 10 + 0.3, never below 0.7, and a negative deltaTime counts as
    /// zero. With deltaTime 0.02 the formula gives 0.5, so the 0.7 floor applies and a step of 0.8
    /// is sudden. With deltaTime 0.1 the threshold is 1.3.
    /// </summary>
    internal static bool WasSuddenlyMoved(float step, float deltaTime)
    {
        return step > Math.Max(0.7f, Math.Max(0.0f, deltaTime) * 10.0f + 0.3f);
    }
}

internal sealed class ArenaTower : MonoBehaviour
{
    public Unit Unit;
    public GameObject Visual;
    public GameObject Cannon;
    internal ArenaTowerDefense Defense;
    /// <summary>
    /// Only towers with Index % 3 == 0 react in ActivateKingAfterPrincessLoss. Index &lt; 3 is
    /// passed to RoyaleBridgePolicy by CanBeAttackedBy.
    /// </summary>
    public int Index;
    /// <summary>
    /// Health cap: Initialize and FinishInitialization set native health and maxHealth to it, and
    /// Health clamps to 0..Maximum.
    /// </summary>
    public float Maximum;
    /// <summary>
    /// Bounds of the visual's renderers without the cannon. The damage box, the ground point and
    /// the bar position are built from it.
    /// </summary>
    public Bounds BodyBounds;
    public Bounds VisualBounds;
    /// <summary>
    /// Reused buffer, so FixedUpdate fills the same list each step instead of allocating a new
    /// array.
    /// </summary>
    private readonly List<Renderer> proxyRenderers = new List<Renderer>();
    /// <summary>
    /// A copy of BodyBounds taken once in Initialize. AimPoint clamps against it, and later
    /// RefreshVisualBounds calls do not change it.
    /// </summary>
    public Bounds DamageBounds;
    /// <summary>
    /// Every proxy rigidbody, with its pose captured in positions and rotations during Initialize;
    /// FixedUpdate writes those poses back each physics step.
    /// </summary>
    private Rigidbody[] rigs;
    internal readonly ArenaTowerDefender[] Defenders = new ArenaTowerDefender[2];
    private BoxCollider hitbox;
    private Vector3[] positions;
    private Quaternion[] rotations;
    /// <summary>
    /// Lowest health seen once Ready. FixedUpdate writes it back to native health, so a raise is
    /// undone.
    /// </summary>
    private float lowestHealth;
    private Vector3 barPosition;
    private ArenaKingActivation activation;
    private ArenaTowerDamage damage;
    private Renderer[] visualRenderers;
    private Renderer[] cannonRenderers;
    /// <summary>
    /// Stays the default Entity until FinishInitialization completes, and OnDestroy unregisters
    /// whatever it holds.
    /// </summary>
    private Entity registeredEntity;

    internal bool KingReady
    {
        // True only when an activation component exists, has activated and is no longer deploying.
        get
        {
            return activation && activation.Activated && !activation.Deploying;
        }
    }

    internal bool KingActivated
    {
        get
        {
            return activation && activation.Activated;
        }
    }

    internal Bounds CannonBounds { get; private set; }

    public Rigidbody AimRig { get; private set; }
    public bool Destroyed { get; private set; }
    public bool Ready { get; private set; }

    internal BoxCollider DamageCollider
    {
        get
        {
            return hitbox;
        }
    }
    public Vector3 BarPosition
    {
        get
        {
            return barPosition;
        }
    }
    public Vector3 GroundPosition
    {
        // Uses the body centre's x and z at a constant height, so ground queries never follow the
        // proxy's rig.
        get
        {
            return new Vector3(BodyBounds.center.x, 12.088128f, BodyBounds.center.z);
        }
    }
    public float Health
    {
        get
        {
            // Reads zero once destroyed or when the unit or its data is gone. Otherwise native
            // health is clamped: 1200 with Maximum 1000 reads as 1000.
            return Destroyed || !Unit || !Unit.data ? 0.0f : Mathf.Clamp(Unit.data.health, 0.0f, Maximum);
        }
    }

    /// <summary>
    /// The order of steps matters. Renderers are filtered before bounds are measured, and
    /// BodyBounds must exist before the damage box, aim point and ground position are built from
    /// it. The method throws if the unit has no HealthHandler.
    /// </summary>
    public void Initialize(Unit unit, GameObject visual, GameObject cannon, int index, float maximum)
    {
        Unit = unit;
        Visual = visual;
        Cannon = cannon;
        Index = index;
        Maximum = maximum;
        ArenaFriendlyTowerCombat.Bind(this);
        activation = visual.GetComponent<ArenaKingActivation>();
        damage = visual.GetComponent<ArenaTowerDamage>();
        // Damage-state and fragment renderers are left out, so broken pieces never stretch the
        // bounds.
        visualRenderers = Array.FindAll(visual.GetComponentsInChildren<Renderer>(), r => !ArenaTowerDamage.IsDamageRenderer(r) && !ArenaTowerDamage.IsFragment(r));
        cannonRenderers = Cannon ? Array.FindAll(Cannon.GetComponentsInChildren<Renderer>(), r => !ArenaTowerDamage.IsDamageRenderer(r) && !ArenaTowerDamage.IsFragment(r)) : Array.Empty<Renderer>();
        SilenceProxy();
        // Seeds the bounds from the first child renderer, because encapsulating into a default
        // Bounds would also take in the world origin.
        BodyBounds = visual.GetComponentInChildren<Renderer>().bounds;
        foreach (Renderer renderer in visualRenderers)
        {
            // Cannon renderers are skipped, so the body box covers only the structure.
            if (!Cannon || !renderer.transform.IsChildOf(Cannon.transform))
                BodyBounds.Encapsulate(renderer.bounds);
        }
        RefreshVisualBounds();
        lowestHealth = maximum;
        Unit.data.health = Unit.data.maxHealth = maximum;
        Unit.data.groundPosition = Unit.data.groundMapPosition = GroundPosition;
        // Thickness is the smaller horizontal half-extent, so extents of 3 by 5 give 3.
        // FinishInitialization copies it into AttackThickness.
        Unit.thickness = Mathf.Min(BodyBounds.extents.x, BodyBounds.extents.z);
        // Weapons, renderers and colliders of the proxy are switched off, including inactive ones;
        // the tower acts only through the objects added below.
        foreach (Weapon weapon in unit.GetComponentsInChildren<Weapon>(true))
            weapon.gameObject.SetActive(false);
        foreach (Renderer renderer in unit.GetComponentsInChildren<Renderer>(true))
            renderer.enabled = false;
        foreach (Collider collider in unit.GetComponentsInChildren<Collider>(true))
            collider.enabled = false;

        rigs = unit.GetComponentsInChildren<Rigidbody>(true);
        positions = new Vector3[rigs.Length];
        rotations = new Quaternion[rigs.Length];
        // The main rig keeps only FreezeRotation and gets a large mass, while every other rig is
        // fully frozen. FixedUpdate reapplies these same constraints.
        for (int i = 0; i < rigs.Length; i++)
        {
            positions[i] = rigs[i].position;
            rotations[i] = rigs[i].rotation;
            rigs[i].useGravity = false;
            rigs[i].constraints = rigs[i] == unit.data.mainRig
                ? RigidbodyConstraints.FreezeRotation
                : RigidbodyConstraints.FreezeAll;
            if (rigs[i] == unit.data.mainRig)
                rigs[i].mass = 10000.0f;
        }

        // A separate hit body sized to BodyBounds, so native hits land on the tower's shape rather
        // than on the hidden proxy body.
        GameObject target = new GameObject("Arena tower damage body");
        target.transform.SetParent(unit.data.transform, false);
        target.layer = LayerMask.NameToLayer("Default");
        hitbox = target.AddComponent<BoxCollider>();
        Bounds damageBounds = BodyBounds;
        DamageBounds = damageBounds;
        target.transform.position = damageBounds.center;
        target.transform.rotation = Quaternion.identity;
        Vector3 colliderScale = target.transform.lossyScale;
        // BoxCollider.size is in local units, so it is divided by lossyScale. Under a parent
        // scaled by 2, a 10-unit box needs a size of 5.
        hitbox.size = new Vector3(damageBounds.size.x / colliderScale.x,
            damageBounds.size.y / colliderScale.y, damageBounds.size.z / colliderScale.z);
        Rigidbody targetRig = target.AddComponent<Rigidbody>();
        targetRig.useGravity = false;
        targetRig.mass = 10000.0f;
        targetRig.constraints = RigidbodyConstraints.FreezeAll;
        target.AddComponent<DamageMultiplier>().multiplier = 1.0f;
        HealthHandler health = unit.GetComponentInChildren<HealthHandler>(true);
        if (!health)
            throw new InvalidOperationException("Tower native HealthHandler is missing.");
        // Moved under the unit's HealthHandler while keeping its world placement.
        target.transform.SetParent(health.transform, true);

        // Keeps the damage box from colliding with the visual's own colliders.
        foreach (Collider collider in visual.GetComponentsInChildren<Collider>())
            Physics.IgnoreCollision(hitbox, collider);

        // A kinematic body at the body centre. ArenaTowerRangePatch hands it to ranged attackers
        // as their target rig.
        GameObject aim = new GameObject("Arena tower ranged aim point");
        aim.transform.SetParent(unit.data.transform, false);
        aim.transform.position = BodyBounds.center;
        AimRig = aim.AddComponent<Rigidbody>();
        AimRig.isKinematic = true;
        AimRig.useGravity = false;
        if (activation)
            activation.Bind(this);
        if (damage)
            damage.Bind(this);
        // The rest of the setup needs the native entity, which is awaited in FinishInitialization.
        StartCoroutine(FinishInitialization());
    }

    /// <summary>
    /// Destroyed renderers are skipped. If no cannon renderer is alive, CannonBounds falls back to
    /// BodyBounds. The bar sits 2 units above the top of everything visible, centred on the body.
    /// </summary>
    internal void RefreshVisualBounds()
    {
        VisualBounds = BodyBounds;
        foreach (Renderer renderer in visualRenderers)
        {
            if (renderer)
                VisualBounds.Encapsulate(renderer.bounds);
        }

        Bounds cannon = BodyBounds;
        bool found = false;
        foreach (Renderer renderer in cannonRenderers)
        {
            if (!renderer)
                continue;
            if (!found)
            {
                cannon = renderer.bounds;
                found = true;
            }
            else
                cannon.Encapsulate(renderer.bounds);
            VisualBounds.Encapsulate(renderer.bounds);
        }
        CannonBounds = cannon;
        barPosition = new Vector3(BodyBounds.center.x, VisualBounds.max.y + 2.0f,
            BodyBounds.center.z);
    }

    /// <summary>
    /// Hands the pre-hit health and the current Health to the activation component, if there is
    /// one. It is called from FixedUpdate and from the TakeDamage postfix.
    /// </summary>
    internal void NotifyDamage(float before)
    {
        if (activation)
        {
            activation.Hit(before, Health);
        }
    }

    internal void ActivateKingAfterPrincessLoss()
    {
        // Ignored for towers whose Index is not a multiple of 3, before Ready, and once the tower
        // or its unit is dead.
        if (Index % 3 != 0 || !Ready || Destroyed || !Unit || Unit.data.Dead)
            return;
        if (activation)
            activation.PrincessDestroyed();
    }

    /// <summary>
    /// Waits two frames, then silences sounds again and resets health. It writes the proxy's
    /// thickness into the entity's AttackThickness and pushes ECS values. Ready is set last, so the
    /// health ratchet in FixedUpdate starts only after registration. A unit without an entity
    /// throws.
    /// </summary>
    private System.Collections.IEnumerator FinishInitialization()
    {
        yield return null;
        yield return null;
        if (!Unit)
            yield break;
        SilenceProxy();
        Unit.data.health = Unit.data.maxHealth = Maximum;
        GameObjectEntity entity = Unit.GetComponent<GameObjectEntity>();
        if (!entity || entity.EntityManager == null)
            throw new InvalidOperationException("Tower did not register with native unit AI.");
        entity.EntityManager.SetComponentData(entity.Entity,
            new AttackThickness { Value = Unit.thickness });
        Unit.api.UpdateECSValues();
        registeredEntity = entity.Entity;
        ArenaTowerSupport.Register(registeredEntity);
        Ready = true;
    }

    private void SilenceProxy()
    {
        // Replaces vocal, death and foot audio paths with empty ones, including on inactive
        // children.
        foreach (UnitSounds sounds in Unit.GetComponentsInChildren<UnitSounds>(true))
        {
            sounds.VocalPathData = new TFBGames.AudioPathData("", "", 1.0f, 1.0f);
            sounds.DeathPathData = new TFBGames.AudioPathData("", "", 1.0f, 1.0f);
            sounds.FootPathData = new TFBGames.AudioPathData("", "", 1.0f, 1.0f);
        }
    }

    /// <summary>
    /// Each physics step ratchets health down, pins every rig to its stored pose, clears movement
    /// input and hides any renderer that has become active.
    /// </summary>
    private void FixedUpdate()
    {
        if (!Unit || Destroyed)
            return;
        if (Ready)
        {
            float before = lowestHealth;
            // Health can only fall. If 800 is stored and native health rises to 900, it is written
            // back as 800. A drop from 800 to 750 reports 800 as the pre-hit value.
            lowestHealth = Mathf.Min(lowestHealth, Unit.data.health);
            Unit.data.health = lowestHealth;
            if (lowestHealth < before)
                NotifyDamage(before);
        }
        for (int i = 0; i < rigs.Length; i++)
        {
            if (!rigs[i])
                continue;
            RigidbodyConstraints fixedConstraints = rigs[i] == Unit.data.mainRig
                ? RigidbodyConstraints.FreezeRotation
                : RigidbodyConstraints.FreezeAll;
            if (rigs[i].constraints != fixedConstraints)
                rigs[i].constraints = fixedConstraints;
            // Velocities are cleared only on non-kinematic bodies, and only when they are nonzero.
            if (!rigs[i].isKinematic)
            {
                if (!rigs[i].velocity.Equals(Vector3.zero))
                    rigs[i].velocity = Vector3.zero;
                if (!rigs[i].angularVelocity.Equals(Vector3.zero))
                    rigs[i].angularVelocity = Vector3.zero;
            }
            if (!rigs[i].position.Equals(positions[i]))
                rigs[i].position = positions[i];
            if (!rigs[i].rotation.Equals(rotations[i]))
                rigs[i].rotation = rotations[i];
        }
        if (Unit.Input)
            Unit.Input.inputDirection = Vector3.zero;
        // Fills the reused list with active renderers only.
        Unit.GetComponentsInChildren(false, proxyRenderers);
        foreach (Renderer renderer in proxyRenderers)
            renderer.enabled = false;
    }

    private void OnDestroy()
    {
        if (activation)
            activation.Unbind(this);
        if (damage)
            damage.Unbind(this);
        // If FinishInitialization never finished, this receives the default Entity.
        ArenaTowerSupport.Unregister(registeredEntity);
    }

    /// <summary>
    /// Returns true only on the step into destroyed, so one-time work runs once and later calls
    /// return false. It removes defenders, stops the defense, disables the hit box, hides the
    /// visual and cannon, and queues a navigation refresh over BodyBounds.
    /// </summary>
    public bool CheckDestroyed()
    {
        if (Destroyed || !Unit || !Unit.data.Dead)
            return false;
        Destroyed = true;
        foreach (ArenaTowerDefender defender in Defenders)
        {
            if (defender)
                defender.Remove();
        }
        if (Defense)
            Defense.Stop();
        if (hitbox)
            hitbox.enabled = false;
        if (Visual)
            Visual.SetActive(false);
        if (Cannon)
            Cannon.SetActive(false);
        ArenaTowerNavigationRefresh.Queue(BodyBounds);
        return true;
    }

    public bool CanBeAttackedBy(Unit attacker)
    {
        // Missing attackers and teammates are refused. RoyaleBridgePolicy then decides from the
        // attacker's x position, whether its tower attacks are enabled, and whether this is one of
        // the first three towers.
        if (!attacker || !attacker.data || !attacker.data.mainRig || attacker.Team == Unit.Team)
            return false;
        float side = attacker.data.mainRig.position.x;
        return RoyaleBridgePolicy.AllowsTower(RoyaleUnitRuntime.TowerAttacksEnabled(attacker),
            side, Index < 3);
    }

    public Vector3 AimPoint(Vector3 from)
    {
        // Returns the nearest point of the damage box. Its height is clamped between the mapped
        // floor height and 0.15 below the box top, so an attacker above the tower aims just under
        // the top.
        Vector3 point = DamageBounds.ClosestPoint(from);
        point.y = Mathf.Clamp(from.y, ArenaMapScale.Height(12.4f), DamageBounds.max.y - 0.15f);
        return point;
    }

    /// <summary>
    /// Can lower health but never raise it: 600 current with a value of 800 stays at 600. Reaching
    /// zero kills the native unit, and CheckDestroyed then marks the tower.
    /// </summary>
    internal void ApplyTiebreakerHealth(float value)
    {
        if (Destroyed || !Unit || !Unit.data)
            return;
        Unit.data.health = Mathf.Min(Unit.data.health, Mathf.Clamp(value, 0.0f, Maximum));
        lowestHealth = Mathf.Min(lowestHealth, Unit.data.health);
        if (Unit.data.health <= 0.0f && !Unit.data.Dead)
            Unit.data.healthHandler.Die(null);
        CheckDestroyed();
    }
}

[HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.GetGroundPosition))]
internal static class ArenaTowerGroundPatch
{
    /// <summary>
    /// Ground-position queries on a tower proxy return the fixed tower ground point.
    /// </summary>
    private static void Postfix(UnitAPI __instance, ref Vector3 __result)
    {
        if (MelneRen.Selected)
        {
            ArenaTower tower = __instance.GetComponent<ArenaTower>();
            if (tower)
                __result = tower.GroundPosition;
        }
    }
}

[HarmonyPatch(typeof(CanSeeSystem), "OnUpdate")]
internal static class ArenaTowerDistancePatch
{
    /// <summary>
    /// Before native sight checks run, this rewrites the target data of each living non-tower unit
    /// whose target is a live tower. It measures to the tower's aim point rather than to the proxy
    /// rig.
    /// </summary>
    private static void Prefix(JobHandle inputDeps)
    {
        if (!MelneRen.Selected)
            return;
        // Completing the pending jobs first lets the main-thread EntityManager reads and writes
        // below run without racing scheduled jobs.
        inputDeps.Complete();
        TeamSystem teams = World.Active.GetExistingManager<TeamSystem>();
        EntityManager entities = World.Active.GetExistingManager<EntityManager>();
        if (teams == null || entities == null)
            return;
        foreach (Unit unit in teams.GetAllUnits())
        {
            if (!unit || unit.data.Dead || unit.GetComponent<ArenaTower>())
                continue;
            GameObjectEntity holder = unit.GetComponent<GameObjectEntity>();
            if (!holder || !entities.Exists(holder.Entity) ||
                !entities.HasComponent<HasTargetTag>(holder.Entity))
                continue;
            Entity target = entities.GetComponentData<HasTargetTag>(holder.Entity).Target;
            if (target == Entity.Null)
                continue;
            DataHandler targetData = teams.GetDataHandler(target);
            ArenaTower tower = targetData
                ? targetData.GetComponentInParent<ArenaTower>() : null;
            if (!tower || tower.Destroyed)
                continue;
            Range weapon = entities.GetComponentData<Range>(holder.Entity);
            TargetData data = entities.GetComponentData<TargetData>(holder.Entity);
            Vector3 from = unit.data.mainRig.position;
            // The distance is shortened by 0.3, so a raw 5.3 to the box reads as 5.0.
            data.DistanceToTarget = Vector3.Distance(from, tower.AimPoint(from)) - 0.3f;
            bool ranged = ArenaCombatWeapons.HasRangedAttack(unit);
            // Melee uses ArenaTowerMelee.Reach, with preferred reach capped 0.3 inside it. With
            // reach 2 and preferred 3, the unit is in attack range up to a raw distance of 2.3,
            // and in preferred range up to 1.7.
            float attackReach = ranged ? weapon.AttackRange : ArenaTowerMelee.Reach(unit);
            float preferredReach = ranged ? weapon.PreferredRange
                : Mathf.Min(weapon.PreferredRange, attackReach - 0.3f);
            // Both flags drop to 0 whenever CanBeAttackedBy refuses this attacker.
            data.TargetInAttackRange = tower.CanBeAttackedBy(unit) &&
                data.DistanceToTarget <= attackReach ? 1 : 0;
            data.TargetInPreferredRange = tower.CanBeAttackedBy(unit) &&
                data.DistanceToTarget + 0.3f <= preferredReach ? 1 : 0;
            entities.SetComponentData(holder.Entity, data);
        }
    }
}

[HarmonyPatch(typeof(KeepRangedDistanceSystem), "OnUpdate")]
internal static class ArenaTowerSightPatch
{
    /// <summary>
    /// Before native ranged-distance keeping runs, this recomputes CanSee. For a live tower it
    /// needs clear sight to the aim point and CanBeAttackedBy. Otherwise, if native sight failed on
    /// a live target with a hip position, it retries ClearSight to the hip. All other cases leave
    /// the component untouched.
    /// </summary>
    private static void Prefix(JobHandle inputDeps)
    {
        if (!MelneRen.Selected)
            return;
        inputDeps.Complete();
        TeamSystem teams = World.Active.GetExistingManager<TeamSystem>();
        if (teams == null)
            return;
        EntityManager entities = World.Active.GetExistingManager<EntityManager>();
        foreach (Unit unit in teams.GetAllUnits())
        {
            if (!unit || unit.data.Dead || unit.GetComponent<ArenaTower>())
                continue;
            GameObjectEntity holder = unit.GetComponent<GameObjectEntity>();
            if (!holder || !entities.Exists(holder.Entity) ||
                !entities.HasComponent<HasTargetTag>(holder.Entity))
                continue;
            Entity target = entities.GetComponentData<HasTargetTag>(holder.Entity).Target;
            if (target == Entity.Null)
                continue;
            DataHandler targetData = teams.GetDataHandler(target);
            ArenaTower tower = targetData
                ? targetData.GetComponentInParent<ArenaTower>() : null;
            if (!entities.HasComponent<CanSeeTarget>(holder.Entity) ||
                !entities.HasComponent<WeaponPosition>(holder.Entity))
                continue;
            CanSeeTarget seen = entities.GetComponentData<CanSeeTarget>(holder.Entity);
            // Sight is measured from the weapon position, not from the body rig.
            Vector3 from = (Vector3)entities.GetComponentData<WeaponPosition>(holder.Entity).Value;
            if (tower && !tower.Destroyed)
                seen.CanSee = ArenaFriendlyTowerCombat.ClearSight(unit, from, tower.AimPoint(from),
                    seen.RaycastMask, tower) && tower.CanBeAttackedBy(unit) ? 1 : 0;
            else if (seen.CanSee != 1 && targetData && !targetData.Dead &&
                entities.HasComponent<HipPosition>(target))
            {
                Vector3 hip = (Vector3)entities
                    .GetComponentData<HipPosition>(target).Value;
                seen.CanSee = ArenaFriendlyTowerCombat.ClearSight
                    (unit, from, hip, seen.RaycastMask, null, targetData.unit) ? 1 : 0;
            }
            else
                continue;
            entities.SetComponentData(holder.Entity, seen);
        }
    }
}

[HarmonyPatch(typeof(Unit), "Attack")]
internal static class ArenaTowerAttackPatch
{
    private static bool Prefix(Unit __instance, ref Vector3 position, Rigidbody targetRig,
        out float __state)
    {
        // attackCounter is recorded before any early return, so the postfix can tell whether the
        // native attack fired.
        __state = __instance.attackCounter;
        if (!MelneRen.Selected)
            return true;
        // Skips the attack while deploying, for tower proxies, and when the spawn aim gate refuses
        // this target and position.
        ArenaUnitDeployment deployment = __instance.GetComponent<ArenaUnitDeployment>();
        if (deployment && deployment.Waiting)
            return false;
        if (__instance.GetComponent<ArenaTower>())
            return false;
        ArenaSpawnAimGate gate = __instance.GetComponent<ArenaSpawnAimGate>();
        if (gate && !gate.CanFire(targetRig, position))
            return false;
        DataHandler targetData = __instance.data?.targetData;
        ArenaTower tower = targetData ? targetData.GetComponentInParent<ArenaTower>() : null;
        // For a tower target, disallowed attackers and melee units not yet able to swing are
        // refused. Others have their attack position moved to the tower's aim point.
        if (tower)
        {
            if (!tower.CanBeAttackedBy(__instance))
                return false;
            if (!ArenaCombatWeapons.HasRangedAttack(__instance) &&
                !ArenaTowerMelee.CanStartSwing(__instance, tower))
                return false;
            position = tower.AimPoint(__instance.data.mainRig.position);
        }
        return true;
    }

    private static void Postfix(Unit __instance, float __state)
    {
        // Any change in attackCounter counts as a real attack and is reported to ArenaSightRange.
        if (MelneRen.Selected && __instance.attackCounter != __state)
            ArenaSightRange.NoteAttack(__instance);
    }
}

// Range systems recompute from the tower's authored global rig. Once the patched attack probe
// reports the route aim point, make all unit systems share that same effective distance.
[HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.SetAttackTarget))]
internal static class ArenaTowerRangePatch
{
    /// <summary>
    /// Rewrites the arguments before native SetAttackTarget runs. Friendly towers are cleared.
    /// Enemy towers get the aim point, the aim rigidbody for ranged attackers, and reach flags
    /// based on the tower's shape.
    /// </summary>
    private static void Prefix(UnitAPI __instance, ref float3 targetPos, ref Rigidbody mainRig,
        ref DataHandler unitData, ref TargetData targetData, ref bool canSeeTarget)
    {
        if (!MelneRen.Selected || !unitData)
            return;
        ArenaTower tower = unitData.GetComponentInParent<ArenaTower>();
        if (!tower || tower.Destroyed)
            return;
        Unit attacker = ArenaUnitAccess.Actor(__instance);
        if (!attacker || !attacker.data.mainRig)
            return;
        if (attacker.Team == tower.Unit.Team)
        {
            // A friendly tower may coincidentally be this unit's selected target, but it is
            // not useful (or harmful). Clear all range data and let native movement continue.
            unitData = null;
            mainRig = null;
            canSeeTarget = false;
            targetData.TargetInAttackRange = targetData.TargetInPreferredRange = 0;
            targetPos = attacker.data.mainRig.position;
            return;
        }

        Vector3 from = attacker.data.mainRig.position;
        Vector3 aim = tower.AimPoint(from);
        float distance = Vector3.Distance(from, aim);
        bool ranged = ArenaCombatWeapons.HasRangedAttack(attacker);
        // Ranged attackers get the kinematic aim rig at the body centre in place of the proxy's
        // main rig.
        if (ranged && tower.AimRig)
            mainRig = tower.AimRig;
        targetPos = aim;
        targetData.DistanceToTarget = distance;
        float attackReach = ranged
            ? attacker.m_AttackDistance : ArenaTowerMelee.Reach(attacker);
        // Attack range allows 0.3 of slack, so a reach of 2 accepts distances up to 2.3.
        targetData.TargetInAttackRange = distance <= attackReach + 0.3f ? 1 : 0;
        // Melee has no independent preferred distance. Never hold outside actual striking reach.
        if (!ranged)
            targetData.TargetInPreferredRange = distance <= Mathf.Min(attacker.m_PreferedDistance,
                attackReach - 0.3f) ? 1 : 0;
        // Clear sight can only turn canSeeTarget on here; a blocked ray leaves the native value.
        if (ArenaFriendlyTowerCombat.ClearSight(attacker, from, aim, 512, tower))
            canSeeTarget = true;
        // Runs last, so a refused attacker ends with no range and no sight, whatever was set
        // above.
        if (!tower.CanBeAttackedBy(attacker))
        {
            targetData.TargetInAttackRange = targetData.TargetInPreferredRange = 0;
            canSeeTarget = false;
        }
    }
}

[HarmonyPatch(typeof(UnitAPI), nameof(UnitAPI.SetMovementSpeed))]
internal static class ArenaTowerMovementPatch
{
    /// <summary>
    /// Priority.Last and HarmonyAfter place this prefix after the listed patches, so its speed
    /// changes apply on top of theirs.
    /// </summary>
    [HarmonyPriority(Priority.Last)]
    [HarmonyAfter("prinolin.staycombatfix", "ixmeren.tabs.better_tracing",
        "ixmeren.melneren.unit_runtime")]
    private static bool Prefix(UnitAPI __instance, ref float movementSpeed)
    {
        if (!MelneRen.Selected)
            return true;
        ArenaUnitDeployment deployment = __instance.GetComponent<ArenaUnitDeployment>();
        // Deploying units are held at zero speed, but the native method still runs.
        if (deployment && deployment.Waiting)
        {
            movementSpeed = 0.0f;
            return true;
        }
        // Returning false skips native movement for tower proxies.
        if (__instance.GetComponent<ArenaTower>())
            return false;
        Unit attacker = ArenaUnitAccess.Actor(__instance);
        // For melee units, a negative speed within reach + 0.25 of an attackable tower becomes 0.
        // Positive speeds pass unchanged, and the native method runs either way.
        if (!ArenaCombatWeapons.HasRangedAttack(attacker))
        {
            DataHandler closest = attacker ? attacker.data?.targetData : null;
            ArenaTower meleeTower = closest
                ? closest.GetComponentInParent<ArenaTower>() : null;
            if (meleeTower && meleeTower.CanBeAttackedBy(attacker) &&
                ArenaTowerMelee.TryDirection(attacker, meleeTower, out Vector3 ignored,
                    out float meleeDistance) &&
                meleeDistance <= ArenaTowerMelee.Reach(attacker) + 0.25f &&
                movementSpeed < 0.0f)
                movementSpeed = 0.0f;
            return true;
        }
        // Ranged units with zero or negative speed are left to native code.
        if (movementSpeed <= 0.0f)
            return true;
        DataHandler target = attacker.data.targetData;
        ArenaTower tower = target ? target.GetComponentInParent<ArenaTower>() : null;
        if (!tower || tower.Destroyed || !tower.CanBeAttackedBy(attacker))
            return true;
        if (ShouldHold(attacker, tower))
            movementSpeed = 0.0f;
        return true;
    }

    /// <summary>
    /// True when a living ranged unit that may attack the tower is within its preferred distance of
    /// the aim point and has clear sight. With preferred 10, it holds at 9 and keeps moving at 11.
    /// </summary>
    internal static bool ShouldHold(Unit unit, ArenaTower tower)
    {
        if (!unit || !unit.data || unit.data.Dead || !ArenaCombatWeapons.HasRangedAttack(unit) ||
            !tower || tower.Destroyed || !tower.CanBeAttackedBy(unit))
            return false;
        Vector3 from = unit.data.mainRig.position;
        Vector3 aim = tower.AimPoint(from);
        return Vector3.Distance(from, aim) <= unit.m_PreferedDistance &&
            ArenaFriendlyTowerCombat.ClearSight(unit, from, aim, 512, tower);
    }
}

[HarmonyPatch(typeof(HealthHandler), nameof(HealthHandler.TakeDamage))]
internal static class ArenaTowerNoDamagePatch
{
    private static bool Prefix(HealthHandler __instance, Unit damager, float damage, out float __state)
    {
        // __state stays NaN unless the damaged handler belongs to a tower, and the postfix ignores
        // NaN.
        __state = float.NaN;
        if (!MelneRen.Selected)
            return true;
        if (ArenaHealingTargets.BlocksHealing(__instance, damage))
            return false;
        if (ArenaFriendlyFire.Blocks(__instance, damager, damage))
            return false;
        ArenaTower target = __instance.GetComponentInParent<ArenaTower>();
        if (target)
        {
            __state = target.Health;
            // Negative damage never reaches a tower's health.
            if (damage < 0.0f)
                return false;
        }
        if (!damager)
            return true;
        ArenaTower damagerTower = damager.GetComponent<ArenaTower>();
        // A tower as damager may hurt only non-tower targets, and only while it is
        // ArenaKingBullet.DamageOwner.
        if (damagerTower)
            return damagerTower == ArenaKingBullet.DamageOwner && !target;
        // A unit closer to this proxy's centre may legitimately win a collider raycast while
        // firing at another target. Only the explicitly resolved tower may harm its own zone.
        if (!target)
            return true;
        // Damage from a tower's own team is dropped.
        if (damager.Team == target.Unit.Team)
            return false;
        // When this damager is the shooter of the current ArenaTowerShot, that shot decides;
        // otherwise the tower's attack rule does.
        ArenaTowerShot shot = ArenaTowerShot.Current;
        if (shot.Shooter == damager)
            return shot.Allows(target);
        return target.CanBeAttackedBy(damager);
    }

    private static void Postfix(HealthHandler __instance, float __state)
    {
        // Hands the health read before the hit to the tower's NotifyDamage.
        if (!MelneRen.Selected || float.IsNaN(__state))
            return;
        ArenaTower target = __instance.GetComponentInParent<ArenaTower>();
        if (target)
            target.NotifyDamage(__state);
    }
}
