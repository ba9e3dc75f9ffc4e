// Stand-in for the game's unit effects, combat moves, ability events and ability components (global namespace).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.Events;

/// <summary>An effect living on a unit (burn, poison, stun...), stacked by effect id.</summary>
public abstract class UnitEffectBase : MonoBehaviour
{
    public int effectID;
    public bool ShouldSkipDeadTests = true;

    /// <summary>The target's existing effect with the prefab's id, or null when it has none.</summary>
    public static UnitEffectBase AddEffectToTarget(GameObject target, UnitEffectBase prefab)
    {
        if (!target || !prefab) return null;
        return target.GetComponentsInChildren<UnitEffectBase>(true).FirstOrDefault(effect => effect.effectID == prefab.effectID && effect.GetType() == prefab.GetType());
    }

    public abstract void DoEffect();
    public abstract void Ping();

    protected Unit OwnerUnit => GetComponentInParent<Unit>();
}

/// <summary>Stuns the unit: after a delay its muscles go slack for a time.</summary>
public class StunEffect : UnitEffectBase
{
    public float stunDelay, stunTime = 2f, damage, force, forceUp;
    private DataHandler data;
    private Coroutine running;
    private float muscleBefore = 1f;
    private bool stunned;
    private float stunEnd;

    public bool IsStunned => stunned;
    public float Remaining => stunned ? Mathf.Max(0f, stunEnd - Time.time) : 0f;

    public override void DoEffect() => Ping();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Ping()
    {
        if (running != null) StopCoroutine(running);
        running = StartCoroutine(DoStun());
    }

    private DataHandler Data => data ? data : data = GetComponentInParent<DataHandler>();

    private void ApplyDamage()
    {
        if (damage != 0f && Data.healthHandler) Data.healthHandler.TakeDamage(damage, Vector3.up, null, DamageType.Default);
    }

    private void ApplyForce()
    {
        if (Data.mainRig && (force != 0f || forceUp != 0f)) Data.mainRig.AddForce(Vector3.up * forceUp + transform.forward * force, ForceMode.VelocityChange);
    }

    private void BeginStun()
    {
        if (!stunned) muscleBefore = Mathf.Max(Data.muscleControl, 0.01f);
        Data.muscleControl = 0f;
        stunned = true;
        stunEnd = Time.time + stunTime;
    }

    private void EndStun()
    {
        if (stunned && data && !data.Dead) data.muscleControl = muscleBefore;
        stunned = false;
        running = null;
    }

    private void OnDisable() => EndStun();

    private void OnDestroy() => EndStun();

    /// <summary>The stun coroutine (its state machine must keep the name &lt;DoStun&gt;d__24).</summary>
    private IEnumerator DoStun()
    {
        if (stunDelay > 0f) yield return new WaitForSeconds(stunDelay);
        if (!Data || data.Dead) yield break;
        ApplyDamage();
        ApplyForce();
        BeginStun();
        yield return new WaitForSeconds(stunTime);
        EndStun();
    }
}

/// <summary>Makes the unit flee its attacker for seven seconds.</summary>
public class FearEffect : UnitEffectBase
{
    public float multiplier = 1f, force = 1f;
    private float time;
    private DataHandler data;
    public float fearDuration => 7f;

    public override void DoEffect() { data = GetComponentInParent<DataHandler>(); time = 0f; }
    public override void Ping() => time = 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        time += Time.deltaTime;
        if (time > 7f) { Destroy(this); return; }
        if (data && data.input && data.targetMainRig && data.mainRig)
            data.input.inputDirection = (data.mainRig.position - data.targetMainRig.position).normalized * multiplier;
    }
}

/// <summary>Damage over time (burning, poison) with stacks.</summary>
public class DamageOverTimeEffect : UnitEffectBase
{
    public float damagePerStack = 10f, effectTime = 1f, effectDuration = 5f, forcePerStack, damageMultiplier = 1f;
    public AnimationCurve damageCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
    private Unit unit;
    private HealthHandler health;
    private DataHandler data;
    private UnitColorHandler colorHandler;
    private int stacks;
    private float counter, age;

    public override void DoEffect()
    {
        unit = OwnerUnit;
        data = unit ? unit.data : GetComponentInParent<DataHandler>();
        health = data ? data.healthHandler : null;
        colorHandler = unit ? unit.GetComponentInChildren<UnitColorHandler>() : null;
        Ping();
    }

    public override void Ping() { stacks++; age = 0f; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (!health || stacks <= 0) return;
        if (!ShouldSkipDeadTests && data && data.Dead) { Destroy(gameObject); return; }
        age += Time.deltaTime;
        counter += Time.deltaTime;
        if (counter >= effectTime)
        {
            counter = 0f;
            float factor = damageCurve.Evaluate(effectDuration > 0f ? age / effectDuration : 1f);
            health.TakeDamage(damagePerStack * stacks * factor * damageMultiplier, Vector3.zero, null, DamageType.Default);
        }
        if (age > effectDuration) Destroy(gameObject);
    }
}

/// <summary>A potion's effect on a unit: tints it and changes it over time.</summary>
public class PotionEffect : UnitEffectBase
{
    public Gradient colorGradient = new Gradient();
    public float duration = 10f, healthPerSecond;
    private DataHandler data;
    private float age;

    public override void DoEffect() { data = GetComponentInParent<DataHandler>(); Ping(); }
    public override void Ping() => age = 0f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        age += Time.deltaTime;
        if (data && !data.Dead && healthPerSecond != 0f) data.health = Mathf.Min(data.maxHealth, data.health + healthPerSecond * Time.deltaTime);
        if (age > duration) Destroy(gameObject);
    }
}

/// <summary>Slows a unit down (the ice arrow's chill).</summary>
public class Effect_IceArrow : UnitEffectBase
{
    public float effectAmount = 1f, dragPerAmount = 1f, removeDragSpeed = 1f;
    private float amount;
    public override void DoEffect() => Ping();
    public override void Ping() => amount += effectAmount;
    private void Update() => amount = Mathf.Max(0f, amount - removeDragSpeed * Time.deltaTime);
}

/// <summary>An effect aimed from a start point at a target.</summary>
public abstract class TargetableEffect : MonoBehaviour
{
    public abstract void DoEffect(Transform startPoint, Transform target);
}

/// <summary>Adds a unit effect to the unit at the target.</summary>
public class AddTargetableEffect : TargetableEffect
{
    public UnitEffectBase EffectPrefab;
    private Unit unit;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void DoEffect(Transform startPoint, Transform target)
    {
        unit = target ? target.GetComponentInParent<Unit>() : null;
        if (!unit || !EffectPrefab) return;
        UnitEffectBase existing = UnitEffectBase.AddEffectToTarget(unit.gameObject, EffectPrefab);
        if (existing) { existing.Ping(); return; }
        UnitEffectBase added = Instantiate(EffectPrefab, unit.transform.position, unit.transform.rotation, unit.transform);
        added.DoEffect();
    }
}

/// <summary>Adds a unit effect to a target's unit when something hits it.</summary>
public class AddUnitEffectToTarget : MonoBehaviour
{
    public UnitEffectBase EffectPrefab;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddEffect(Unit attacker, DataHandler targetData)
    {
        if (!targetData || !targetData.unit || !EffectPrefab) return;
        UnitEffectBase existing = UnitEffectBase.AddEffectToTarget(targetData.unit.gameObject, EffectPrefab);
        if (existing) { existing.Ping(); return; }
        Transform root = targetData.unit.transform;
        UnitEffectBase added = Instantiate(EffectPrefab, root.position, root.rotation, root);
        added.DoEffect();
    }
}

/// <summary>Adds an effect object to the unit it is spawned on.</summary>
public class AddObjectEffect : MonoBehaviour
{
    public UnitEffectBase EffectPrefab;
    private void Start()
    {
        Unit unit = GetComponentInParent<Unit>();
        if (!unit || !EffectPrefab) return;
        UnitEffectBase existing = UnitEffectBase.AddEffectToTarget(unit.gameObject, EffectPrefab);
        if (existing) existing.Ping();
        else Instantiate(EffectPrefab, unit.transform).DoEffect();
    }
}

/// <summary>Bites the target repeatedly while it stays close, draining its health.</summary>
public class VapireBite : MonoBehaviour
{
    public float damage = 50f, rate = 0.5f, dist = 2f;
    public int bites = 3;
    public UnityEvent dmgEvent = new UnityEvent();
    private DataHandler data, targetData;

    private void Start() => data = GetComponentInParent<DataHandler>();

    public void Go()
    {
        if (!data) data = GetComponentInParent<DataHandler>();
        targetData = data ? data.targetData : null;
        if (targetData) StartCoroutine(DoBite());
    }

    private IEnumerator DoBite()
    {
        for (int i = 0; i < bites; i++)
        {
            if (!targetData || targetData.Dead || !data || !data.mainRig || !targetData.mainRig) yield break;
            if (Vector3.Distance(data.mainRig.position, targetData.mainRig.position) > dist) yield break;
            DoAttack();
            yield return new WaitForSeconds(rate);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoAttack()
    {
        if (!targetData || !targetData.healthHandler) return;
        ((Damagable)targetData.healthHandler).TakeDamage(damage, Vector3.down, data ? data.unit : null, DamageType.Default);
        dmgEvent?.Invoke();
    }
}

/// <summary>One step of a combat move: a force in a direction along a curve.</summary>
[Serializable]
public class CombatMoveDataInstance
{
    public enum ForceDirection { Forward, Up, Right, TowardsTarget, AwayFromTarget, Left, Back, Down, CharacterForward, CharacterRight, TargetUp, None, WorldSidestep, BodyRotation }
    public ForceDirection forceDirection;
    public float force = 1f;
    public AnimationCurve forceCurve = AnimationCurve.Linear(0f, 1f, 0.5f, 0f);
    public string rigName = "";
}

/// <summary>A dodge, jump or charge: pushes the body by its moves.</summary>
public class DodgeMove : MonoBehaviour
{
    public CombatMoveDataInstance[] moves = Array.Empty<CombatMoveDataInstance>();
    public float forceMultiplier = 1f, animationSpeed = 1f, animationSpeedWhenPositiveCurve = 1f;
    public bool divideForceByMass;
    [SerializeField] private DataHandler data;

    private void Start() { if (!data) data = GetComponentInParent<DataHandler>(); }

    public bool IsRemotelyControlled => data && data.input && data.input.IsRemotelyControlled;

    public void Go() => StartCoroutine(DoMove());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public IEnumerator DoMove()
    {
        if (!data || !data.mainRig) yield break;
        float time = 0f, end = moves.Select(m => m.forceCurve.length > 0 ? m.forceCurve.keys[m.forceCurve.length - 1].time : 0f).DefaultIfEmpty(0f).Max();
        while (time <= end && data && !data.Dead)
        {
            foreach (CombatMoveDataInstance move in moves)
            {
                Rigidbody rig = data.mainRig;
                Vector3 direction = GetDirection(move, rig, data.targetMainRig);
                float amount = move.forceCurve.Evaluate(time) * move.force * forceMultiplier / (divideForceByMass ? rig.mass : 1f);
                if (move.forceDirection == CombatMoveDataInstance.ForceDirection.BodyRotation) rig.AddTorque(direction * amount, ForceMode.Acceleration);
                else rig.AddForce(direction * amount, ForceMode.Acceleration);
            }
            time += Time.fixedDeltaTime * animationSpeed;
            yield return new WaitForFixedUpdate();
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Vector3 GetDirection(CombatMoveDataInstance move, Rigidbody ownRig, Rigidbody targetRig)
    {
        Transform forward = data && data.characterForwardObject ? data.characterForwardObject : ownRig.transform;
        Vector3 toTarget = targetRig ? (targetRig.position - ownRig.position).normalized : forward.forward;
        switch (move.forceDirection)
        {
            case CombatMoveDataInstance.ForceDirection.Up: return Vector3.up;
            case CombatMoveDataInstance.ForceDirection.Down: return Vector3.down;
            case CombatMoveDataInstance.ForceDirection.Right: case CombatMoveDataInstance.ForceDirection.CharacterRight: return forward.right;
            case CombatMoveDataInstance.ForceDirection.Left: return -forward.right;
            case CombatMoveDataInstance.ForceDirection.Back: return -forward.forward;
            case CombatMoveDataInstance.ForceDirection.TowardsTarget: return toTarget;
            case CombatMoveDataInstance.ForceDirection.AwayFromTarget: return -toTarget;
            case CombatMoveDataInstance.ForceDirection.WorldSidestep: return Vector3.Cross(Vector3.up, toTarget);
            case CombatMoveDataInstance.ForceDirection.BodyRotation: return Vector3.up;
            case CombatMoveDataInstance.ForceDirection.None: return Vector3.zero;
            default: return forward.forward;
        }
    }
}

/// <summary>One condition of an ability event.</summary>
[Serializable]
public class EventCondition
{
    public enum ConditionType { cooldown, minDistance, maxDistance, angleToTarget, targetHealthPercent, ownerHealthPercent, damageThreshold, percentChance, chancePerSecond, TargetHealth, AnyTargets }
    public enum RangeType { Value, weaponRange }
    public enum ValueType { Value, Percent }
    public ConditionType conditionType;
    public RangeType rangeType;
    public ValueType valueType;
    public float value, extraRandomCooldown;
    public bool startOnCD, ignoreInPossession;
    internal float counter;
}

/// <summary>An ability event: conditions, then a delayed UnityEvent.</summary>
[Serializable]
public class ConditionalEventInstance
{
    public EventCondition[] conditions = Array.Empty<EventCondition>();
    public float delay, stopWeaponAttacksFor;
    public UnityEvent turnOnEvent = new UnityEvent();
}

/// <summary>Fires ability events when their conditions hold.</summary>
public class ConditionalEvent : MonoBehaviour
{
    public ConditionalEventInstance[] events = Array.Empty<ConditionalEventInstance>();
    public bool controllableByPlayer = true, isStunnable = true;
    public DataHandler data;
    private float damageDealt;

    private void Start()
    {
        if (!data) data = GetComponentInParent<DataHandler>();
        foreach (ConditionalEventInstance instance in events)
            foreach (EventCondition condition in instance.conditions)
                condition.counter = condition.startOnCD ? 0f : float.MaxValue;
    }

    private void Update()
    {
        if (!data || data.Dead) return;
        foreach (ConditionalEventInstance instance in events)
        {
            foreach (EventCondition condition in instance.conditions) condition.counter += Time.deltaTime;
            if (CheckConditions(instance, false)) StartCoroutine(Fire(instance));
        }
    }

    private IEnumerator Fire(ConditionalEventInstance instance)
    {
        foreach (EventCondition condition in instance.conditions) if (condition.conditionType == EventCondition.ConditionType.cooldown) condition.counter = -UnityEngine.Random.Range(0f, condition.extraRandomCooldown);
        if (instance.stopWeaponAttacksFor > 0f && data.unit && data.unit.WeaponHandler) data.unit.WeaponHandler.StopAttacksFor(instance.stopWeaponAttacksFor);
        if (instance.delay > 0f) yield return new WaitForSeconds(instance.delay);
        instance.turnOnEvent?.Invoke();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckConditions(ConditionalEventInstance eventToCheck, bool forceFail)
    {
        if (forceFail || eventToCheck == null) return false;
        foreach (EventCondition condition in eventToCheck.conditions)
            if (!CheckCondition(condition)) return false;
        return true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool CheckCondition(EventCondition condition)
    {
        if (condition == null) return true;
        DataHandler target = data.targetData;
        switch (condition.conditionType)
        {
            case EventCondition.ConditionType.cooldown: return condition.counter >= condition.value;
            case EventCondition.ConditionType.minDistance:
                float range = condition.value + (condition.rangeType == EventCondition.RangeType.weaponRange && data.unit ? data.unit.m_AttackDistance : 0f);
                return target && data.distanceToTarget <= range;
            case EventCondition.ConditionType.maxDistance: return target && data.distanceToTarget >= condition.value;
            case EventCondition.ConditionType.targetHealthPercent: return target && target.health / Mathf.Max(1f, target.maxHealth) * 100f <= condition.value;
            case EventCondition.ConditionType.ownerHealthPercent: return data.health / Mathf.Max(1f, data.maxHealth) <= condition.value;
            case EventCondition.ConditionType.TargetHealth: return target && (condition.valueType == EventCondition.ValueType.Value ? target.health <= condition.value : target.health / Mathf.Max(1f, target.maxHealth) * 100f <= condition.value);
            case EventCondition.ConditionType.AnyTargets: return target;
            case EventCondition.ConditionType.damageThreshold: return data.unit && data.unit.damageDealt >= condition.value;
            case EventCondition.ConditionType.percentChance: return UnityEngine.Random.value <= condition.value;
            case EventCondition.ConditionType.chancePerSecond: return UnityEngine.Random.value <= condition.value * Time.deltaTime;
            case EventCondition.ConditionType.angleToTarget:
                return target && data.mainRig && Vector3.Angle(data.characterForwardObject.forward, target.mainRig.position - data.mainRig.position) <= condition.value;
            default: return true;
        }
    }
}

/// <summary>Fires an event every few seconds.</summary>
public class CountEvent : MonoBehaviour
{
    public float seconds = 1f, randomMin, randomMax, failChance;
    public bool auto = true, repeat = true, useRandom, startwaiting;
    public UnityEvent countEvent = new UnityEvent();
    private bool counting;
    private float counter, target;

    private void Start() { if (auto) StartCounting(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StartCounting() { counting = true; counter = 0f; target = Next(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopCounting() => counting = false;

    private float Next() => seconds + (useRandom ? UnityEngine.Random.Range(randomMin, randomMax) : 0f);

    private void Update()
    {
        if (!counting) return;
        counter += Time.deltaTime;
        if (counter < target) return;
        counter = 0f;
        target = Next();
        if (UnityEngine.Random.value >= failChance) countEvent?.Invoke();
        if (!repeat) counting = false;
    }
}

/// <summary>Invokes an event after a delay.</summary>
public class DelayEvent : MonoBehaviour
{
    public float delay = 1f, randomDelay;
    public bool auto = true;
    public UnityEvent delayedEvent = new UnityEvent();
    [SerializeField] private float originalDelay;

    private void Start() { originalDelay = delay; if (auto) Go(); }

    public void Go() => StartCoroutine(Delay());

    private IEnumerator Delay()
    {
        yield return new WaitForSeconds(delay + UnityEngine.Random.Range(0f, randomDelay));
        delayedEvent?.Invoke();
    }
}

/// <summary>Removes the object after some seconds, spawning its leftovers (two Instantiate calls).</summary>
public class RemoveAfterSeconds : MonoBehaviour
{
    public float seconds = 5f, extraRandom;
    public GameObject spawnOnRemove, effectOnRemove;
    private float counter, limit;

    private void Start() => limit = seconds + UnityEngine.Random.Range(0f, extraRandom);

    private void Update()
    {
        counter += Time.deltaTime;
        if (counter >= limit) TriggerRemoval();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void TriggerRemoval()
    {
        if (spawnOnRemove) Instantiate(spawnOnRemove, transform.position, transform.rotation);
        if (effectOnRemove) Instantiate(effectOnRemove, transform.position, Quaternion.identity);
        Destroy(gameObject);
    }
}

/// <summary>Kills the unit after some seconds, spawning its leftovers (two Instantiate calls).</summary>
public class KillAfterSeconds : MonoBehaviour
{
    public float seconds = 10f;
    public GameObject objectToSpawn, effectToSpawn;
    private float counter;
    private bool done;

    private void Update()
    {
        counter += Time.deltaTime;
        if (done || counter < seconds) return;
        done = true;
        Spawn();
        DataHandler data = GetComponentInParent<DataHandler>();
        if (data && data.healthHandler) data.healthHandler.Die(null);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Spawn()
    {
        if (objectToSpawn) Instantiate(objectToSpawn, transform.position, transform.rotation);
        if (effectToSpawn) Instantiate(effectToSpawn, transform.position, Quaternion.identity);
    }
}

/// <summary>A spell: damage pulses over its duration.</summary>
public class ParentSpell : MonoBehaviour
{
    public float damage = 10f, radius = 3f, duration = 3f;
    private float interval = 0.5f;
    private TeamHolder team;

    private IEnumerator DoEffect()
    {
        team = GetComponentInParent<TeamHolder>();
        for (float time = 0f; time < duration; time += interval)
        {
            foreach (Collider collider in Physics.OverlapSphere(transform.position, radius))
            {
                Unit unit = collider.GetComponentInParent<Unit>();
                if (!unit || (team && unit.Team == team.team) || !unit.data || !unit.data.healthHandler) continue;
                unit.data.healthHandler.TakeDamage(damage, Vector3.zero, null, DamageType.Default);
            }
            yield return new WaitForSeconds(interval);
        }
    }

    public void Go() => StartCoroutine(DoEffect());
}

/// <summary>The assassin's poof: after a delay the unit vanishes and reappears behind its target.</summary>
public class AssassinPoofEffect : MonoBehaviour
{
    private DataHandler data;
    private float counter;
    private bool done;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start() => data = GetComponentInParent<DataHandler>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (done) return;
        counter += Time.deltaTime;
        if (counter < 1f) return;
        done = true;
        DoThePoof();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DoThePoof()
    {
        if (!data || !data.mainRig || !data.targetMainRig) return;
        Vector3 behind = data.targetMainRig.position - data.targetMainRig.transform.forward * 2f;
        Vector3 delta = behind - data.mainRig.position;
        if (data.unit) data.unit.transform.position += delta;
    }
}

/// <summary>Ghostly swords that follow the unit and fly at its target.</summary>
public class SpookySwords : MonoBehaviour
{
    public GameObject sourceSword;
    public float followSpeed = 5f, throwSpeed = 20f, attackRate = 1f;
    public int swordCount = 3;
    private readonly List<GameObject> swords = new List<GameObject>();

    private void Start() { for (int i = 0; i < swordCount; i++) CreateNewSword(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CreateNewSword()
    {
        if (!sourceSword) return;
        GameObject sword = Instantiate(sourceSword, transform.position + Vector3.up, transform.rotation);
        TeamHolder.AddTeamHolder(sword, gameObject);
        swords.Add(sword);
    }
}

/// <summary>The reaper's wings: grabs a weak target within 5 m, holding it for 1000 damage.</summary>
public class ReaperWings : MonoBehaviour
{
    private DataHandler data;
    private DataHandler held;
    private float cooldown;
    public float grabRange => 5f;
    public float targetHealthLimit => 250f;
    public float armCooldown => 10f;
    public float grabDamage => 1000f;

    private void Start() => data = GetComponentInParent<DataHandler>();

    private void Update()
    {
        cooldown -= Time.deltaTime;
        if (held) Hold(); else CheckAttack();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CheckAttack()
    {
        if (cooldown > 0f || !data || !data.targetData || !data.mainRig || !data.targetMainRig) return;
        if (Vector3.Distance(data.mainRig.position, data.targetMainRig.position) > 5f || data.targetData.health > 250f) return;
        held = data.targetData;
        cooldown = 10f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hold()
    {
        if (held && held.healthHandler && !held.Dead) held.healthHandler.TakeDamage(1000f, Vector3.up, data ? data.unit : null, DamageType.Default);
        held = null;
    }
}

/// <summary>A storm cloud: strikes units below it every interval.</summary>
public class StormCloud : MonoBehaviour
{
    public float radius = 5f, interval = 1f, cloudRadius = 5f, stormHeight = 10f;
    public GameObject strike;
    private float counter;

    private void Update()
    {
        counter += Time.deltaTime;
        if (counter < interval || !strike) return;
        counter = 0f;
        Vector2 offset = UnityEngine.Random.insideUnitCircle * radius;
        Instantiate(strike, transform.position + new Vector3(offset.x, 0f, offset.y), Quaternion.identity);
    }
}

/// <summary>Wings: lift the body with a flight curve.</summary>
public class Wings : MonoBehaviour
{
    public AnimationCurve flightCurve = AnimationCurve.Linear(0f, 1f, 1f, 1f);
    public float flightForce = 10f, heightVariance, variationSpeed = 1f, rotationTorque;
}

/// <summary>Freezes a body in place for a time.</summary>
public class FreezeBody : MonoBehaviour { public bool freezePosisiton = true, freezeRotation = true; }

public class UnitDontWalkFor : MonoBehaviour { public float time = 1f; }

public class AddForce : MonoBehaviour { public Vector3 force, worldForce; }

public class ProjectileBounce : MonoBehaviour { public int bounces = 1; public float minBounce = 0.5f, maxBounce = 1f, minVel = 1f; }

public class Tesla_MaxTargets : MonoBehaviour { public int maxAllowedTargets = 3; }

/// <summary>Sticks a projectile in what it hits and damages it over time.</summary>
public class ProjectileStickDamage : MonoBehaviour
{
    public float damage = 5f;
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DealDamage()
    {
        Damagable target = GetComponentInParent<Damagable>();
        if (target) target.TakeDamage(damage, transform.forward, null, DamageType.Default);
    }
}

/// <summary>Damages what stays in its trigger.</summary>
public class DamageTrigger : MonoBehaviour
{
    public float damage = 10f;
    private void OnTriggerStay(Collider other)
    {
        Damagable target = other.GetComponentInParent<Damagable>();
        if (target) target.TakeDamage(damage * Time.fixedDeltaTime, Vector3.zero, null, DamageType.Default);
    }
}

/// <summary>Pulls bodies toward its centre.</summary>
public class BlackHole : MonoBehaviour
{
    public float force = 100f, radius = 10f;
    private void FixedUpdate()
    {
        foreach (Collider collider in Physics.OverlapSphere(transform.position, radius))
            if (collider.attachedRigidbody) collider.attachedRigidbody.AddForce((transform.position - collider.transform.position).normalized * force, ForceMode.Acceleration);
    }
}

/// <summary>Lifts and pulls the target's body.</summary>
public class Telekanesis : MonoBehaviour
{
    public float force = 10f;
    private DataHandler data;
    private void Start() => data = GetComponentInParent<DataHandler>();
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Pull()
    {
        if (data && data.targetMainRig) data.targetMainRig.AddForce((transform.position - data.targetMainRig.position).normalized * force, ForceMode.VelocityChange);
    }
}

/// <summary>A dark hand that throws the target.</summary>
public class DarkPHand : MonoBehaviour
{
    public float throwDmg = 100f, throwForce = 10f, throwForceBluntProj = 5f, upForce = 5f, exploDelay = 1f;
    private DataHandler data;
    private void Start() => data = GetComponentInParent<DataHandler>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoThrowFixed() => Throw(transform.forward);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoThrowAwayFixed() => Throw(-transform.forward);

    private void Throw(Vector3 direction)
    {
        if (!data || !data.targetData || !data.targetMainRig) return;
        data.targetMainRig.AddForce(direction * throwForce + Vector3.up * upForce, ForceMode.VelocityChange);
        if (data.targetData.healthHandler) data.targetData.healthHandler.TakeDamage(throwDmg, direction, data.unit, DamageType.Default);
    }
}

/// <summary>The assassin's mark on its target.</summary>
public class AssassEffect : UnitEffectBase
{
    public float damage = 50f;
    public override void DoEffect() => Ping();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Ping()
    {
        DataHandler data = GetComponentInParent<DataHandler>();
        if (data && data.healthHandler) data.healthHandler.TakeDamage(damage, Vector3.zero, null, DamageType.Default);
    }
}
