// Stand-in for the game's weapon types: Weapon family, holdables, holding and weapon handlers, and the weapon prefabs built in code (global namespace).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using TFBGames;
using UnityEngine;
using UnityEngine.Events;

/// <summary>A weapon: range, cooldown and the data of the unit holding it.</summary>
public abstract class Weapon : MonoBehaviour
{
    public enum WeaponTargetType { Enemies, All }
    public DataHandler connectedData;
    public Rigidbody rigidbody;
    public float maxRange = 1.5f, internalCooldown = 1f, internalCounter = 10000f, defaultDrag, defaultAngularDrag;
    public bool randomCooldown, startOnCooldown, isRange;
    public WeaponTargetType m_weaponTargetType;
    public string SoundRef = "";
    public float soundDelay;

    protected virtual void Awake()
    {
        if (!rigidbody) rigidbody = GetComponent<Rigidbody>();
        if (startOnCooldown) internalCounter = 0f;
    }

    protected virtual void Update() => internalCounter += Time.deltaTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsOnCooldown() => internalCounter < internalCooldown;

    /// <summary>Starts the cooldown again, with a random spread when asked.</summary>
    protected void ResetCooldown() => internalCounter = randomCooldown ? UnityEngine.Random.Range(-0.25f, 0.25f) * internalCooldown : 0f;

    public abstract void Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection);
}

/// <summary>Fires projectiles (or spawned objects) at the target.</summary>
public class RangeWeapon : Weapon
{
    public enum PossessionAimingMode { Camera, Target }
    public enum SpawnPos { Muzzle, Target, Ground, Torso }
    public enum RandomType { Surface, Inside }
    public GameObject ObjectToSpawn;
    public UnitBlueprint unitToSpawn;
    public PossessionAimingMode possessionAimingMode;
    public SpawnPos spawnPosition;
    public RandomType randomType;
    public float spread, projectileSpeedSpread, extraSpreadInMelee, extraCDInMelee, spawnDelay, delayPerSpawn, reloadTime, minRandom = 0.5f, maxRandom = 1.5f,
        force, charge, shootRecoil, torsoRecoil, characterForwardOffset, clampRange, fallTime, randomX = 1f, randomY = 1f, randomZ = 1f, randomPosition,
        attackSpeedM = 1f, soundTiming;
    public int numberOfObjects = 1, magSize = 1, maxProjectilesPerFrane;
    public bool useSpawnDelayForEveryShot, reTargetPerShot, useRandomDelay, parentToMe;
    public Vector3 positionOffset;
    public AnimationCurve shootHelpAngleCurve = new AnimationCurve();
    public UnityEvent getAttackCallEvent = new UnityEvent(), shootEvent = new UnityEvent();
    [SerializeField] private AudioPathData soundPathData;
    private float spawnDelayCounter;
    private int magazineShots;
    private ShootPosition shootPosition;

    protected override void Awake()
    {
        base.Awake();
        isRange = true;
        shootPosition = GetComponentInChildren<ShootPosition>(true);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection)
    {
        if (IsOnCooldown() || !ObjectToSpawn) return;
        ResetCooldown();
        // A magazine fires its shots a cooldown apart, winding up before the first only unless asked, then reloads.
        bool windUp = magazineShots == 0 || useSpawnDelayForEveryShot;
        if (magSize > 1 && ++magazineShots >= magSize) { magazineShots = 0; internalCounter -= reloadTime; }
        getAttackCallEvent?.Invoke();
        StartCoroutine(DelayShoot(position, targetRig, forcedDirection, windUp));
    }

    /// <summary>Waits the wind-up when asked, then fires the attack's projectiles.</summary>
    private IEnumerator DelayShoot(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection, bool windUp)
    {
        spawnDelayCounter = 0f;
        while (windUp && spawnDelayCounter < spawnDelay)
        {
            spawnDelayCounter += Time.deltaTime;
            yield return null;
        }
        int fired = 0;
        for (int i = 0; i < Mathf.Max(1, numberOfObjects); i++)
        {
            if (!this || (connectedData && connectedData.Dead)) yield break;
            Vector3 target = reTargetPerShot && targetRig ? targetRig.position : position;
            Shoot(target, targetRig, forcedDirection);
            fired++;
            float wait = delayPerSpawn * (useRandomDelay ? UnityEngine.Random.Range(minRandom, maxRandom) : 1f);
            if (wait > 0f) yield return new WaitForSeconds(wait);
            else if (maxProjectilesPerFrane > 0 && fired % maxProjectilesPerFrane == 0) yield return null;
        }
        shootEvent?.Invoke();
    }

    private void Shoot(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection)
    {
        Transform muzzle = shootPosition ? shootPosition.transform : transform;
        Vector3 origin = muzzle.position + positionOffset;
        if (randomPosition > 0f) origin += Vector3.Scale(UnityEngine.Random.insideUnitSphere, new Vector3(randomX, randomY, randomZ)) * randomPosition;
        Vector3 direction = forcedDirection != Vector3.zero ? forcedDirection.normalized : (position - origin).normalized;
        if (direction == Vector3.zero) direction = muzzle.forward;
        GameObject spawned = Instantiate(ObjectToSpawn, origin, Quaternion.LookRotation(direction));
        if (parentToMe) spawned.transform.SetParent(transform, true);
        SetTeamHolder(spawned);
        Vector3 targetPosition = targetRig ? targetRig.position : position;
        Vector3 targetVelocity = targetRig ? targetRig.velocity : Vector3.zero;
        // The weapon's aim (taken when the attack began) is the shoot position's forward; the target may have moved since.
        SetProjectileStats(spawned, targetRig, targetPosition, targetVelocity, targetPosition - origin, direction);
        SetTargetableEffects(targetRig, spawned);
        if (rigidbody && shootRecoil != 0f) rigidbody.AddForce(-direction * shootRecoil, ForceMode.Impulse);
        if (connectedData && connectedData.mainRig && torsoRecoil != 0f) connectedData.mainRig.AddForce(-direction * torsoRecoil, ForceMode.Impulse);
    }

    /// <summary>Gives the spawned object this weapon's team and owner.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTeamHolder(GameObject spawnedObject)
    {
        Unit unit = connectedData ? connectedData.unit : GetComponentInParent<Unit>();
        TeamHolder.AddTeamHolder(spawnedObject, unit, GetComponentInParent<TeamHolder>());
    }

    /// <summary>
    /// Aims and scales the spawned projectile: launched along the shoot position's forward with spread (wider close to the
    /// target), speed spread, damage multiplier and launch velocity.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetProjectileStats(GameObject spawnedObject, Rigidbody targetRig, Vector3 targetRigPosition, Vector3 targetRigVelocity,
        Vector3 directionToTarget, Vector3 shootPositionForward)
    {
        float usedSpread = spread;
        if (connectedData && connectedData.distanceToTarget < 5f) usedSpread += extraSpreadInMelee;
        Vector3 direction = shootPositionForward + UnityEngine.Random.insideUnitSphere * usedSpread * 0.01f;
        if (direction == Vector3.zero) direction = directionToTarget;
        spawnedObject.transform.rotation = Quaternion.LookRotation(direction.normalized);
        float damageMultiplier = connectedData && connectedData.unit && connectedData.unit.unitBlueprint ? connectedData.unit.unitBlueprint.damageMultiplier : 1f;
        float speed = 1f + UnityEngine.Random.Range(-projectileSpeedSpread, projectileSpeedSpread) * 0.01f;
        MoveTransform move = spawnedObject.GetComponent<MoveTransform>();
        if (move) move.SetStats(direction.normalized, speed, targetRigPosition);
        foreach (ProjectileHit hit in spawnedObject.GetComponentsInChildren<ProjectileHit>(true)) hit.multiplier = damageMultiplier;
        Rigidbody body = spawnedObject.GetComponent<Rigidbody>();
        if (body && force != 0f) body.velocity = direction.normalized * force * speed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetTargetableEffects(Rigidbody targetRig, GameObject spawnedObject)
    {
        foreach (TargetableEffect effect in spawnedObject.GetComponentsInChildren<TargetableEffect>(true))
            effect.DoEffect(transform, targetRig ? targetRig.transform : null);
    }
}

/// <summary>Swings at the target: a force toward it while the swing lasts, with damage dealt on contact.</summary>
public class MeleeWeapon : Weapon
{
    public AnimationCurve forceCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.2f, 1f), new Keyframe(0.5f, 0f));
    public float maxAngle = 360f, curveForce = 500f, yTargetOffset, requiredPowerToParry, directionContiniousLerp = 1f;
    public bool isSwinging, canDealDamage, canDealDamageOutSideOfSwing, setDirectionContinious, setDirectionContiniousDuringWindup;
    [SerializeField] private Transform forcePoint;
    private float swingTime;
    private Quaternion swingFrom;
    private Vector3 swingDirection;
    private Rigidbody swingTarget;

    protected override void Awake()
    {
        base.Awake();
        if (!forcePoint) forcePoint = transform;
        canDealDamage = canDealDamageOutSideOfSwing;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection)
    {
        if (IsOnCooldown()) return;
        ResetCooldown();
        swingTarget = targetRig;
        swingDirection = forcedDirection != Vector3.zero ? forcedDirection.normalized : (position + Vector3.up * yTargetOffset - forcePoint.position).normalized;
        swingTime = 0f;
        // The windup raises the weapon over the shoulder, so the strike comes down onto the target even from a resting contact.
        Transform body = connectedData && connectedData.characterForwardObject ? connectedData.characterForwardObject : transform;
        swingFrom = Quaternion.LookRotation(Vector3.up - body.forward * 0.3f);
        isSwinging = canDealDamage = true;
        CollisionWeapon hitter = GetComponent<CollisionWeapon>();
        if (hitter) hitter.lastHitHealth = null;
    }

    /// <summary>
    /// The swing: the weapon turns from its raised windup onto the target by the force curve's peak and is pushed
    /// along the swing direction with the curve's force; what it hits meanwhile takes its collision damage.
    /// </summary>
    private void FixedUpdate()
    {
        if (!isSwinging) return;
        if (connectedData && connectedData.Dead) swingTime = float.MaxValue;
        float end = forceCurve.length > 0 ? forceCurve.keys[forceCurve.length - 1].time : 0f;
        if (swingTime > end) { isSwinging = false; canDealDamage = canDealDamageOutSideOfSwing; return; }
        if ((setDirectionContinious || swingTime == 0f) && swingTarget)
            swingDirection = Vector3.Lerp(swingDirection, (swingTarget.position - transform.position).normalized, setDirectionContinious ? directionContiniousLerp : 1f);
        float peak = forceCurve.length > 1 ? forceCurve.keys[1].time : end;
        if (swingDirection != Vector3.zero) transform.rotation = Quaternion.Slerp(swingFrom, Quaternion.LookRotation(swingDirection), peak > 0f ? swingTime / peak : 1f);
        if (rigidbody) rigidbody.AddForceAtPosition(swingDirection * forceCurve.Evaluate(swingTime) * curveForce, forcePoint.position, ForceMode.Acceleration);
        swingTime += Time.fixedDeltaTime;
    }
}

/// <summary>Deals damage to what the weapon collides with, scaled by impact speed.</summary>
public class CollisionWeapon : MonoBehaviour
{
    public float damage = 50f, impactMultiplier = 1f, onImpactForce, minVelocity = 1f, cooldown = 0.2f, teamDamage = 1f, selfDamageMultiplier = 1f;
    public bool staticDamageValue, ignoreTeamMates = true, onlyOncePerData;
    public Damagable lastHitHealth;
    private MeleeWeapon melee;
    private Weapon weapon;
    private float counter;
    private readonly HashSet<DataHandler> hit = new HashSet<DataHandler>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        melee = GetComponent<MeleeWeapon>();
        weapon = GetComponent<Weapon>();
    }

    private void Update() => counter += Time.deltaTime;

    private void OnCollisionEnter(Collision collision)
    {
        if (counter < cooldown || collision.rigidbody == null) return;
        if (melee && !melee.canDealDamage) return;
        Damagable target = collision.rigidbody.GetComponentInParent<Damagable>();
        if (!target) return;
        DataHandler own = weapon ? weapon.connectedData : null;
        if (own && own.Dead) return;
        DataHandler other = collision.rigidbody.GetComponentInParent<DataHandler>();
        float speed = collision.relativeVelocity.magnitude;
        if (!staticDamageValue && speed < minVelocity) return;
        if (other && onlyOncePerData && !hit.Add(other)) return;
        float multiplier = own && own.unit && own.unit.unitBlueprint ? own.unit.unitBlueprint.damageMultiplier : 1f;
        if (own && other)
        {
            if (other == own) multiplier *= selfDamageMultiplier;
            else if (other.team == own.team) { if (ignoreTeamMates) return; multiplier *= teamDamage; }
        }
        float dealt = damage * multiplier * (staticDamageValue ? 1f : Mathf.Clamp(speed * impactMultiplier * 0.1f, 0f, 2f));
        counter = 0f;
        Vector3 direction = collision.relativeVelocity.sqrMagnitude > 0f ? -collision.relativeVelocity.normalized : transform.forward;
        target.TakeDamage(dealt, direction, own ? own.unit : null);
        lastHitHealth = target;
        foreach (MeleeWeaponSpawn spawn in GetComponents<MeleeWeaponSpawn>()) spawn.DoEffect(collision.transform, collision);
        if (onImpactForce != 0f) collision.rigidbody.AddForce(direction * onImpactForce, ForceMode.Impulse);
    }
}

/// <summary>The grip and aim settings of a holdable.</summary>
[Serializable]
public class HoldableDataInstance
{
    public Transform rightHand, leftHand;
    public Vector3 forwardRotation = Vector3.forward, upRotation = Vector3.up;
    public Vector3 relativePosition;
    public float lookAtTargetWhenWithin, extraGrabDistance;
}

[Serializable]
public class PidData { public float capAngle = 30f, holdingTorqueMultiplier = 1f; }

/// <summary>Something a unit can hold in its hands.</summary>
public class Holdable : MonoBehaviour
{
    public HoldableDataInstance holdableData = new HoldableDataInstance();
    public PidData pidData = new PidData();
    public AnimationCurve holdingVariationCurve = new AnimationCurve();
    public DataHandler holderData;
    public Rigidbody rig;
    public bool held, ignoreDissarm;

    private void Awake() { if (!rig) rig = GetComponent<Rigidbody>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start() { if (!rig) rig = GetComponent<Rigidbody>(); }

    private void Update() { if (held) BatchedUpdate(); }

    /// <summary>
    /// Holds the object in its pose: pointing at the holder's target while it is within reach (always for a
    /// ranged weapon), else raised along the holder's facing; a swinging melee weapon is left to its swing.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedUpdate()
    {
        if (!holderData || holderData.Dead || !holderData.characterForwardObject) return;
        MeleeWeapon melee = GetComponent<MeleeWeapon>();
        if (melee && melee.isSwinging) return;
        Vector3 forward = holderData.characterForwardObject.forward;
        Vector3 look = forward + Vector3.up * (melee ? 2f : 0f);
        float reach = GetComponent<RangeWeapon>() ? float.MaxValue : holdableData.lookAtTargetWhenWithin;
        if (holderData.targetMainRig && holderData.distanceToTarget <= reach) look = holderData.targetMainRig.position - transform.position;
        if (look.sqrMagnitude > 0.0001f) transform.rotation = Quaternion.Slerp(transform.rotation, Quaternion.LookRotation(look), Mathf.Clamp01(10f * Time.deltaTime * pidData.holdingTorqueMultiplier));
    }

    /// <summary>Takes the holder's data; the held object no longer collides with the holder's body.</summary>
    public void WasGrabbed(DataHandler data, Transform hand)
    {
        holderData = data;
        held = true;
        Transform body = data ? (data.unit ? data.unit.transform : data.transform) : null;
        if (body)
            foreach (Collider own in GetComponentsInChildren<Collider>(true))
                foreach (Collider other in body.GetComponentsInChildren<Collider>(true))
                    if (!other.transform.IsChildOf(transform)) Physics.IgnoreCollision(own, other);
        Weapon weapon = GetComponent<Weapon>();
        if (weapon) weapon.connectedData = data;
    }
}

/// <summary>Holds objects in the unit's hands with joints.</summary>
public class HoldingHandler : MonoBehaviour
{
    public enum HandType { Left, Right, In_Left = Left, In_Right = Right, left = Left, right = Right }
    public Rigidbody rightHand, leftHand;
    public bool simpleAttach;
    public Holdable rightObject, leftObject;
    [SerializeField] private DataHandler data;
    [SerializeField] private ConfigurableJoint rightHandJoint, leftHandJoint;

    private void Awake() { if (!data) data = GetComponentInParent<DataHandler>() ?? GetComponentInChildren<DataHandler>(true); }

    internal void StartHolding(Holdable holdable, HandType handType)
    {
        if (handType == HandType.Right) rightObject = holdable; else leftObject = holdable;
        holdable.holderData = data;
        holdable.held = true;
        ReachForObject(holdable, handType);
        // A holdable with a grip for each hand is two-handed: the free other hand reaches for its second grip.
        HandType other = handType == HandType.Right ? HandType.Left : HandType.Right;
        if (holdable.holdableData.rightHand && holdable.holdableData.leftHand && !(other == HandType.Right ? rightObject : leftObject)) ReachForObject(holdable, other);
    }

    /// <summary>Puts the hand on the holdable's grip and joins them.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ReachForObject(Holdable holdable, HandType handType)
    {
        bool right = handType == HandType.Right;
        Rigidbody hand = right ? rightHand : leftHand;
        if (!hand || !holdable) return;
        Transform grip = right ? holdable.holdableData.rightHand : holdable.holdableData.leftHand;
        // A holdable the other hand holds stays where it is; this hand takes hold of it where it is.
        ConfigurableJoint held = right ? leftHandJoint : rightHandJoint;
        Vector3 target = held && held.gameObject == holdable.gameObject ? hand.position : grip ? grip.position : holdable.transform.position;
        ConfigurableJoint joint = JointActions.AttachJoint(hand, holdable, target, grip ? grip.rotation : holdable.transform.rotation, false, 0f);
        if (right) rightHandJoint = joint; else leftHandJoint = joint;
        holdable.WasGrabbed(data, hand.transform);
    }
}

/// <summary>Starts the unit's weapons' attacks when the target is within reach.</summary>
public class WeaponHandler : MonoBehaviour
{
    public enum ForceWeapon { none, leftWeapon, rightWeapon }
    public Weapon rightWeapon, leftWeapon;
    public float attackSpeedMultiplier = 1f;
    public event Action<Unit, Vector3, Rigidbody, Vector3, ForceWeapon> AttackStarted;
    public event Action<Unit> ChangeWeapons;
    private Unit unit;
    private float stoppedUntil;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        unit = GetComponentInParent<Unit>();
        if (!rightWeapon && !leftWeapon)
        {
            Weapon[] weapons = unit ? unit.GetComponentsInChildren<Weapon>(true) : GetComponentsInChildren<Weapon>(true);
            rightWeapon = weapons.FirstOrDefault();
            leftWeapon = weapons.Skip(1).FirstOrDefault();
        }
    }

    internal void WeaponsChanged() => ChangeWeapons?.Invoke(unit);

    /// <summary>
    /// Attacks with every ready weapon when the target, less its thickness, is within the longest
    /// weapon reach (three maxRange reads and one thickness read).
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection, ForceWeapon forceWeapon = ForceWeapon.none)
    {
        if (Time.time < stoppedUntil) return;
        if (!unit) unit = GetComponentInParent<Unit>();
        Unit target = targetRig ? targetRig.GetComponentInParent<Unit>() : null;
        float targetThickness = target ? target.thickness : 0f;
        Vector3 origin = unit && unit.data && unit.data.mainRig ? unit.data.mainRig.position : transform.position;
        float distance = Vector3.Distance(origin, position) - targetThickness;
        float reach = rightWeapon ? rightWeapon.maxRange : 0f;
        if (leftWeapon && leftWeapon.maxRange > reach) reach = leftWeapon.maxRange;
        if (distance > reach) return;
        if (rightWeapon && forceWeapon != ForceWeapon.leftWeapon && !rightWeapon.IsOnCooldown())
        {
            AttackStarted?.Invoke(unit, position, targetRig, forcedDirection, ForceWeapon.rightWeapon);
            rightWeapon.Attack(position, targetRig, forcedDirection);
        }
        if (leftWeapon && forceWeapon != ForceWeapon.rightWeapon && !leftWeapon.IsOnCooldown())
        {
            AttackStarted?.Invoke(unit, position, targetRig, forcedDirection, ForceWeapon.leftWeapon);
            leftWeapon.Attack(position, targetRig, forcedDirection);
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAttacksFor(float seconds) => stoppedUntil = Mathf.Max(stoppedUntil, Time.time + seconds);
}

/// <summary>Holds several weapons per hand (spawned and joined to the body).</summary>
public class MultipleWeaponHandler : MonoBehaviour
{
    public GameObject[] rightWeapons = Array.Empty<GameObject>(), leftWeapons = Array.Empty<GameObject>();
    private float stoppedUntil;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StopAttacksFor(float seconds) => stoppedUntil = Mathf.Max(stoppedUntil, Time.time + seconds);
}

/// <summary>Spawns an object and joins it to this body's rigidbody.</summary>
public class SpawnAndConnectRigidbody : MonoBehaviour
{
    public GameObject objectToSpawn, spawnedObject;
    private void Start()
    {
        if (!objectToSpawn) return;
        spawnedObject = Instantiate(objectToSpawn, transform.position, transform.rotation);
        Rigidbody own = GetComponentInParent<Rigidbody>(), other = spawnedObject.GetComponent<Rigidbody>();
        if (own && other) JointActions.AttachJoint(other, own, 1000f, 10f, true, false, 0f);
    }
}

public class ShootPosition : MonoBehaviour { }

/// <summary>Shows the loaded projectile on a ranged weapon while it is ready.</summary>
public class ShowProjectile : MonoBehaviour
{
    [SerializeField] private RangeWeapon spawner;
    [SerializeField] private GameObject spawned;

    private void Start()
    {
        if (!spawner) spawner = GetComponentInParent<RangeWeapon>();
        if (spawner && spawner.ObjectToSpawn && !spawned)
        {
            spawned = Instantiate(spawner.ObjectToSpawn, transform.position, transform.rotation, transform);
            foreach (Behaviour behaviour in spawned.GetComponentsInChildren<Behaviour>(true)) behaviour.enabled = false;
        }
    }

    private void Update() { if (spawner && spawned) spawned.SetActive(!spawner.IsOnCooldown()); }
}

/// <summary>Winds a ranged weapon up before its shot.</summary>
public class RangeWeaponWindUp : MonoBehaviour
{
    [SerializeField] private float currentWindup, sinceAttack;
    private void Update() { sinceAttack += Time.deltaTime; }
}

/// <summary>The holding pose used while a weapon reloads.</summary>
public class HoldingAnimation : MonoBehaviour
{
    [SerializeField] private HoldableDataInstance animationHoldingData = new HoldableDataInstance();
}

/// <summary>Copies the melee weapon for a time when it hits.</summary>
public class MeleeWeaponCopySelf : MonoBehaviour { public float copyDuration = 5f, copyTriggerChance = 0.5f; }

/// <summary>Spawns an object where the melee weapon hits.</summary>
public class MeleeWeaponSpawn : MonoBehaviour
{
    public GameObject objectToSpawn;

    /// <summary>Spawns the object where the weapon hit, on the wielder's team.</summary>
    public void DoEffect(Transform hitTransform, Collision collision)
    {
        if (!objectToSpawn) return;
        GameObject spawned = Instantiate(objectToSpawn, collision.contactCount > 0 ? collision.GetContact(0).point : hitTransform.position, transform.rotation);
        TeamHolder.AddTeamHolder(spawned, GetComponentInParent<Unit>(), GetComponentInParent<TeamHolder>());
    }
}

/// <summary>Sticks the melee weapon in what it hits.</summary>
public class MeleeWeaponStick : MonoBehaviour
{
    public float time = 2f, breakForce = 1000f, downwardsForceOnStuckRig;
    public bool walkBackwardsWhenStuck;
}

/// <summary>Blinks the wielder behind its target on a hit.</summary>
public class BlinkDagger : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoEffect()
    {
        DataHandler data = GetComponentInParent<Weapon>()?.connectedData;
        if (!data || !data.unit || !data.targetMainRig || !data.mainRig) return;
        data.unit.transform.position += data.targetMainRig.position - data.targetMainRig.transform.forward * 1.5f - data.mainRig.position;
    }
}

/// <summary>Knocks the weapon out of the target's hands on a hit.</summary>
public class MeleeWeaponDissarm : MonoBehaviour
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoEffect()
    {
        DataHandler target = GetComponentInParent<Weapon>()?.connectedData?.targetData;
        if (!target || !target.unit) return;
        foreach (Holdable holdable in target.unit.GetComponentsInChildren<Holdable>())
            if (!holdable.ignoreDissarm && holdable.held) { holdable.held = false; holdable.holderData = null; }
    }
}

/// <summary>Fires lightning at the target, spawning a hit effect there.</summary>
public class TeslaCannon : MonoBehaviour { public GameObject hitEffect; public int maxTargets = 3; }

/// <summary>A shield: scales the force of projectiles hitting it.</summary>
public class Armor : MonoBehaviour { public float projectileHitForceMultiplier = 1f; }

/// <summary>Blocks (or reflects) projectiles coming at the body.</summary>
public class BlockMove : MonoBehaviour
{
    public int projectilesPerBlock = 1;
    public float blockPower = 100f, blockAngle = 90f, blockMoveImpulse, goodReflectChance;
    public bool reflect, destoryProjectile, switchTeam;
}

/// <summary>Adds a copy of an ability to a melee weapon.</summary>
public class AddMeleeCopy : MonoBehaviour
{
    public GameObject objectToAdd;
    public float triggerChance = 1f;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddCopyAbilityToWeapon(Weapon weapon)
    {
        if (weapon && objectToAdd && UnityEngine.Random.value <= triggerChance) Instantiate(objectToAdd, weapon.transform.position, weapon.transform.rotation, weapon.transform);
    }
}

/// <summary>The game's weapon prefabs' parts, built in code: a held melee weapon and a ranged weapon with its projectile.</summary>
public static class WeaponPrefabs
{
    /// <summary>The fists every new blueprint fights with when it has no weapon (made once with the built-in content).</summary>
    public static GameObject Fist { get; private set; }

    public static GameObject MakeFist()
    {
        if (Fist) return Fist;
        Fist = new GameObject("Fist");
        Melee(Fist, 20f, 1f, 1f).maxRange = 0.8f;
        return Fist;
    }

    /// <summary>A melee weapon held in the hand: a long box from the grip forward that deals its damage when it strikes during a swing.</summary>
    public static MeleeWeapon Melee(GameObject weapon, float damage, float length, float cooldown)
    {
        Holdable(weapon);
        BoxCollider blade = weapon.AddComponent<BoxCollider>();
        blade.size = new Vector3(0.1f, 0.1f, length);
        blade.center = new Vector3(0f, 0f, length / 2f);
        MeleeWeapon melee = weapon.AddComponent<MeleeWeapon>();
        melee.maxRange = length;
        melee.internalCooldown = cooldown;
        weapon.AddComponent<CollisionWeapon>().damage = damage;
        return melee;
    }

    /// <summary>A ranged weapon held in the hand, firing the projectile: it flies (MoveTransform), traces its path (RaycastTrail) and hits (ProjectileHit).</summary>
    public static RangeWeapon Ranged(GameObject weapon, GameObject projectile, float damage, float speed, float range, float cooldown)
    {
        Holdable(weapon);
        RangeWeapon gun = weapon.GetComponent<RangeWeapon>() ?? weapon.AddComponent<RangeWeapon>();
        gun.ObjectToSpawn = projectile;
        gun.maxRange = range;
        gun.internalCooldown = cooldown;
        foreach (Collider collider in projectile.GetComponents<Collider>()) UnityEngine.Object.DestroyImmediate(collider);
        foreach (Rigidbody body in projectile.GetComponents<Rigidbody>()) UnityEngine.Object.DestroyImmediate(body);
        MoveTransform move = projectile.AddComponent<MoveTransform>();
        move.selfImpulse = Vector3.forward * speed;
        move.gravity = 2f;
        projectile.AddComponent<RaycastTrail>().radius = 0.2f;
        projectile.GetComponent<RaycastTrail>().useSphereCastOnUnits = true;
        projectile.AddComponent<ProjectileHit>().damage = damage;
        projectile.AddComponent<Projectile>();
        return gun;
    }

    private static void Holdable(GameObject weapon)
    {
        if (!weapon.GetComponent<Rigidbody>()) weapon.AddComponent<Rigidbody>();
        if (!weapon.GetComponent<Holdable>()) weapon.AddComponent<Holdable>().holdableData.lookAtTargetWhenWithin = 3f;
    }
}
