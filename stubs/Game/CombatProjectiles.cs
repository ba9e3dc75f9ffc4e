// Stand-in for the game's projectile, explosion and spawn types (global namespace).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using Unity.Collections;
using UnityEngine;

/// <summary>A flying projectile's shared data.</summary>
public class Projectile : MonoBehaviour
{
    public Unit ownerUnit;
    public float lifeTime = 10f;
    private float age;
    private void Update() { age += Time.deltaTime; if (age > lifeTime) Destroy(gameObject); }
}

namespace GameObjectPooling
{
    /// <summary>An object a pool can hand out and take back.</summary>
    public interface IPoolable
    {
        bool IsManagedByPool { get; }
        Action ReleaseSelf { get; set; }
    }
}

/// <summary>A projectile taken from a pool and released back to it instead of being destroyed.</summary>
public class PooledProjectile : MonoBehaviour, GameObjectPooling.IPoolable
{
    public bool IsManagedByPool => ReleaseSelf != null;
    public Action ReleaseSelf { get; set; }
}

/// <summary>A projectile's upgrade level: scales its force and blast.</summary>
public class Level : MonoBehaviour { public float level = 1f, levelMultiplier = 1f; }

/// <summary>Adds a unit effect to the unit a projectile hits.</summary>
public class ProjectileHitAddEffect : MonoBehaviour
{
    public UnitEffectBase EffectPrefab;

    internal void AddTo(Unit unit)
    {
        if (!unit || !EffectPrefab) return;
        UnitEffectBase existing = UnitEffectBase.AddEffectToTarget(unit.gameObject, EffectPrefab);
        if (existing) existing.Ping();
        else Instantiate(EffectPrefab, unit.transform).DoEffect();
    }
}

/// <summary>Moves a projectile by its velocity under gravity and drag.</summary>
public class MoveTransform : MonoBehaviour
{
    public Vector3 velocity, selfImpulse = Vector3.forward * 50f, worldImpulse;
    public float gravity = 9.81f, drag, spread, randomVelocitySpread;
    public bool useYDrag, UseCappedDeltaTime, rotationFollowVelocity = true;
    [SerializeField] private bool velocityInitialized;

    private void Start() { if (!velocityInitialized) InitializeVelocity(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InitializeVelocity()
    {
        velocity += transform.rotation * selfImpulse * (1f + UnityEngine.Random.Range(-randomVelocitySpread, randomVelocitySpread)) + worldImpulse;
        velocityInitialized = true;
    }

    /// <summary>Sets the launch direction and speed (called by the weapon before the first frame).</summary>
    internal void SetStats(Vector3 direction, float speedMultiplier, Vector3 target)
    {
        transform.rotation = Quaternion.LookRotation(direction);
        velocity = direction * selfImpulse.magnitude * speedMultiplier + worldImpulse;
        velocityInitialized = true;
    }

    private void Update()
    {
        float step = UseCappedDeltaTime ? Mathf.Min(Time.deltaTime, 0.02f) : Time.deltaTime;
        velocity += Vector3.down * gravity * step;
        Vector3 dragged = velocity * Mathf.Max(0f, 1f - drag * step);
        velocity = useYDrag ? dragged : new Vector3(dragged.x, velocity.y, dragged.z);
        transform.position += velocity * step;
        if (rotationFollowVelocity && velocity.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.LookRotation(velocity);
    }
}

/// <summary>Casts along a projectile's path each frame and hands hits to its ProjectileHit.</summary>
public class RaycastTrail : MonoBehaviour
{
    public float radius;
    public bool useSphereCastOnUnits;
    public LayerMask mask = -1;
    private NativeArray<RaycastCommand> raycastCommands;
    private Vector3 lastPos, deltaPos;
    private ProjectileHit hit;

    private void Start()
    {
        lastPos = transform.position;
        hit = GetComponent<ProjectileHit>();
        raycastCommands = new NativeArray<RaycastCommand>(1, Allocator.Persistent);
    }

    private void Update()
    {
        deltaPos = transform.position - lastPos;
        if (deltaPos.sqrMagnitude > 0f) Check();
        lastPos = transform.position;
    }

    private void OnDestroy() { if (raycastCommands.IsCreated) raycastCommands.Dispose(); }

    /// <summary>
    /// Runs the frame's ray command (one indexer read of the hit results) and, for units, one
    /// five-argument sphere cast; the nearest hit goes to ProjectileHit.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Check()
    {
        raycastCommands[0] = new RaycastCommand(lastPos, deltaPos.normalized, deltaPos.magnitude, mask, 1);
        var results = new NativeArray<RaycastHit>(1, Allocator.TempJob);
        RaycastCommand command = raycastCommands[0];
        if (Physics.Raycast(command.from, command.direction, out RaycastHit found, command.distance, command.layerMask, QueryTriggerInteraction.Ignore)) results[0] = found;
        RaycastHit rayHit = results[0];
        results.Dispose();
        RaycastHit best = rayHit;
        if (useSphereCastOnUnits && radius > 0f)
        {
            RaycastHit[] sphereHits = Physics.SphereCastAll(lastPos, radius, deltaPos.normalized, deltaPos.magnitude, mask);
            foreach (RaycastHit sphereHit in sphereHits)
                if (sphereHit.collider && sphereHit.collider.GetComponentInParent<Unit>() && (!best.collider || sphereHit.distance < best.distance)) best = sphereHit;
        }
        if (best.collider && hit) hit.Hit(best, hit.multiplier);
    }
}

/// <summary>An object spawned where a projectile hits.</summary>
[Serializable]
public class ObjectToSpawn
{
    public GameObject objectToSpawn;
    public void SpawnObject(Vector3 position, Quaternion rotation, Transform parent, TeamHolder owner)
    {
        if (!objectToSpawn) return;
        GameObject spawned = UnityEngine.Object.Instantiate(objectToSpawn, position, rotation);
        if (owner) TeamHolder.AddTeamHolder(spawned, owner.gameObject);
    }
}

/// <summary>What a projectile does when it hits: damage, force and spawned objects.</summary>
public class ProjectileHit : MonoBehaviour
{
    public float damage = 50f, force = 100f, multiplier = 1f, blockPoweredNeeded;
    public int allowedHits = 1;
    public bool allowRepeat, destroyOnHit = true, stopOnMapHit = true, stopAditionalHitsOnArmor = true, ignoreTeamMates, alwaysHitTeamMates,
        canHitOrgUnit, destroyOnRefect;
    public string SoundRef = "";
    public ObjectToSpawn[] objectsToSpawn = Array.Empty<ObjectToSpawn>();
    [SerializeField] private GameObject[] hitEffects = Array.Empty<GameObject>();
    private int hits;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hit(RaycastHit sentHit, float multiplier = 1f)
    {
        if (hits >= allowedHits && !allowRepeat) return;
        TeamHolder team = GetComponent<TeamHolder>();
        Unit hitUnit = sentHit.transform ? sentHit.transform.GetComponentInParent<Unit>() : null;
        if (team && hitUnit && team.spawner && hitUnit.gameObject == team.spawner && !canHitOrgUnit) return;
        if (team && hitUnit && hitUnit.Team == team.team && ignoreTeamMates && !alwaysHitTeamMates) return;
        hits++;
        this.multiplier = multiplier;
        DoGameplayEffects(sentHit);
        foreach (ProjectileHitAddEffect add in GetComponents<ProjectileHitAddEffect>()) add.AddTo(hitUnit);
        foreach (ObjectToSpawn spawn in objectsToSpawn ?? Array.Empty<ObjectToSpawn>())
            spawn?.SpawnObject(sentHit.point, Quaternion.LookRotation(sentHit.normal == Vector3.zero ? Vector3.up : sentHit.normal), null, team);
        foreach (GameObject effect in hitEffects ?? Array.Empty<GameObject>())
            if (effect) Instantiate(effect, sentHit.point, Quaternion.identity);
        if (destroyOnHit && !allowRepeat && (hits >= allowedHits || (!hitUnit && stopOnMapHit))) Destroy(gameObject);
    }

    /// <summary>Damages and pushes what was hit (one TakeDamage call).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoGameplayEffects(RaycastHit sentHit)
    {
        Vector3 direction = transform.forward;
        if (sentHit.rigidbody) sentHit.rigidbody.AddForceAtPosition(direction * force * multiplier, sentHit.point, ForceMode.Impulse);
        Damagable target = sentHit.transform ? sentHit.transform.GetComponentInParent<Damagable>() : null;
        if (!target) return;
        TeamHolder team = GetComponent<TeamHolder>();
        Unit source = team && team.spawner ? team.spawner.GetComponentInParent<Unit>() : null;
        target.TakeDamage(damage * multiplier, direction, source, DamageType.Default);
    }
}

/// <summary>Spawns one object where a projectile hits.</summary>
public class ProjectileHitSpawn : MonoBehaviour { public ObjectToSpawn objectToSpawn = new ObjectToSpawn(); }

/// <summary>Damages and pushes everything in a radius.</summary>
public class Explosion : MonoBehaviour
{
    public enum ForceDirection { FromCenter, Up, Forward }
    public float damage = 100f, force = 1000f, radius = 3f, percentDamage, minMassCap = 1f, stopAttacksFor;
    public ForceDirection forceDirection;
    public bool deltaTime, ignoreTeamMates, onlyTeamMates, ignoreRoot, explodeOnStart = true;
    public LayerMask layerMask = -1;
    public DamageType damageType = DamageType.Explosion;
    [SerializeField] private bool inited;

    private void Start() { inited = true; if (explodeOnStart) Explode(); }

    /// <summary>
    /// Finds colliders in the radius (one OverlapSphere call), then deals flat damage and
    /// percentage damage (two TakeDamage calls; the percentage gate compares against 0) and pushes
    /// bodies away.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Explode()
    {
        TeamHolder team = GetComponentInParent<TeamHolder>();
        Unit source = team && team.spawner ? team.spawner.GetComponentInParent<Unit>() : null;
        Unit root = ignoreRoot ? transform.root.GetComponentInParent<Unit>() : null;
        Collider[] colliders = Physics.OverlapSphere(transform.position, radius, layerMask.value);
        var done = new HashSet<Damagable>();
        float scale = deltaTime ? Time.deltaTime : 1f;
        foreach (Collider collider in colliders)
        {
            Rigidbody body = collider.attachedRigidbody;
            Unit unit = collider.GetComponentInParent<Unit>();
            if (unit && root && unit == root) continue;
            if (unit && team)
            {
                if (ignoreTeamMates && unit.Team == team.team) continue;
                if (onlyTeamMates && unit.Team != team.team) continue;
            }
            Vector3 direction = collider.transform.position - transform.position;
            if (body && force != 0f)
            {
                if (forceDirection == ForceDirection.FromCenter) WilhelmPhysicsFunctions.AddAxplosionForceWithMinWeight(body, force * scale, transform.position, radius, ForceMode.Impulse, minMassCap);
                else body.AddForce((forceDirection == ForceDirection.Up ? Vector3.up : transform.forward) * force * scale, ForceMode.Impulse);
            }
            if (unit && stopAttacksFor > 0f && unit.WeaponHandler) unit.WeaponHandler.StopAttacksFor(stopAttacksFor);
            Damagable target = collider.GetComponentInParent<Damagable>();
            if (!target || !done.Add(target)) continue;
            if (damage != 0f) target.TakeDamage(damage * scale, direction, source, damageType);
            DataHandler data = unit ? unit.data : null;
            if (percentDamage > 0f && data) target.TakeDamage(data.maxHealth * percentDamage * 0.01f * scale, direction, source, damageType);
        }
    }
}

/// <summary>Grows an explosion's radius over time.</summary>
public class ExplosionRadiusCurve : MonoBehaviour
{
    public AnimationCurve radiusCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
    [SerializeField] private float originalRadius;
    private Explosion explosion;
    private float time;
    private void Start() { explosion = GetComponent<Explosion>(); originalRadius = explosion ? explosion.radius : 0f; }
    private void Update() { time += Time.deltaTime; if (explosion) explosion.radius = originalRadius * radiusCurve.Evaluate(time); }
}

/// <summary>Spawns projectiles for weapons and abilities.</summary>
public class ProjectilesSpawnManager : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject SpawnProjectile(GameObject prefab, Vector3 position, Quaternion rotation, Unit ownerUnit, byte teamId, Vector3 velocity,
        Vector3 targetPosition, Rigidbody targetRig, Vector3 targetVelocity, out Projectile projectile, bool isLocal, byte? weaponId)
    {
        GameObject spawned = Instantiate(prefab, position, rotation);
        if (ownerUnit) TeamHolder.AddTeamHolder(spawned, ownerUnit, null);
        MoveTransform move = spawned.GetComponent<MoveTransform>();
        if (move && velocity != Vector3.zero) move.velocity = velocity;
        projectile = spawned.GetComponent<Projectile>();
        return spawned;
    }
}

/// <summary>Spawns an object (or a unit) a number of times.</summary>
public class SpawnObject : MonoBehaviour
{
    public GameObject objectToSpawn;
    public int numberToSpawn = 1;
    public float timeBetweenSpawns, spread, maxRange = 10f;
    public bool waitBeforeFirstSpawn, spawnOnStart = true, spawnIfUnitDead;

    private void Start() { if (spawnOnStart) StartCoroutine(SpawnUnit()); }

    public void Go() => StartCoroutine(SpawnUnit());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator SpawnUnit()
    {
        if (waitBeforeFirstSpawn) yield return new WaitForSeconds(timeBetweenSpawns);
        for (int i = 0; i < numberToSpawn; i++)
        {
            if (!objectToSpawn) yield break;
            DataHandler owner = GetComponentInParent<DataHandler>();
            if (owner && owner.Dead && !spawnIfUnitDead) yield break;
            Quaternion rotation = transform.rotation * Quaternion.Euler(UnityEngine.Random.insideUnitSphere * spread);
            GameObject spawned = Instantiate(objectToSpawn, transform.position, rotation);
            TeamHolder.AddTeamHolder(spawned, gameObject);
            if (timeBetweenSpawns > 0f) yield return new WaitForSeconds(timeBetweenSpawns);
        }
    }
}

/// <summary>Leads a projectile's aim toward where the target will be.</summary>
public class Compensation : MonoBehaviour
{
    public float speed = 50f, gravity = 9.81f, forwardCompensation, clampDistance = 100f, positionPredictionAmount = 1f, upwardsRangeCompensation = 1f;
    public bool velocityPrediction = true;

    public Vector3 GetCompensation(Vector3 targetPosition, Vector3 targetVelocity, float extraHeight)
    {
        Vector3 delta = Vector3.ClampMagnitude(targetPosition - transform.position, clampDistance);
        float time = speed > 0f ? delta.magnitude / (speed + forwardCompensation * delta.magnitude) : 0f;
        Vector3 lead = velocityPrediction ? targetVelocity * time * positionPredictionAmount : Vector3.zero;
        Vector3 aim = delta + lead + Vector3.up * (0.5f * gravity * time * time * upwardsRangeCompensation + extraHeight);
        return aim.normalized;
    }
}

/// <summary>Physics helpers of the game.</summary>
public static class WilhelmPhysicsFunctions
{
    /// <summary>An explosion force that treats light bodies as at least minMass heavy.</summary>
    public static void AddAxplosionForceWithMinWeight(Rigidbody rig, float force, Vector3 position, float radius, ForceMode mode, float minMass)
    {
        Vector3 direction = rig.worldCenterOfMass - position;
        float distance = direction.magnitude;
        if (radius > 0f && distance > radius) return;
        float falloff = radius > 0f ? 1f - distance / radius : 1f;
        float massScale = rig.mass < minMass ? rig.mass / Mathf.Max(0.0001f, minMass) : 1f;
        rig.AddForce((distance > 0f ? direction / distance : Vector3.up) * force * falloff * massScale, mode);
    }
}
