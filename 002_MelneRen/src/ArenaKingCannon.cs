/*
 * Runs a king tower's cannon: once the tower and king are ready, it turns the cannon toward a
 * target within king range and fires a shell each time the reload timer runs out. Attach borrows
 * the projectile prefab and fire sound from the game's Cannon unit weapon. LateUpdate owns the aim
 * helper and the timer. Each shell follows the target over a fixed flight time and hands the
 * firing tower through DamageOwner while it applies damage.
 */
using System;
using System.Linq;
using HarmonyLib;
using UnityEngine;

/// <summary>
/// Aims a king tower's cannon at the nearest target and fires shells on a fixed cadence.
/// </summary>
[DefaultExecutionOrder(500)]
internal sealed class ArenaKingCannon : MonoBehaviour {
    private GameObject ball;
    private TFBGames.AudioPathData sound;
    private Transform cannon;
    private Transform barrel;
    private Transform supports;
    private ArenaCannonAim aiming;
    private float timer;
    private bool deployed;

    internal ArenaTower Owner { get; private set; }
    internal Landfall.TABS.Unit Target { get; private set; }
    internal int Shots { get; private set; }
    internal Vector3 Muzzle { get; private set; }

    /// <summary>
    /// Each First call throws if no Cannon blueprint, range weapon, barrel or side support is
    /// found, so a missing piece fails when the component is attached. The sound comes from a
    /// non-public RangeWeapon field read by reflection.
    /// </summary>
    internal static void Attach(ArenaTower tower) {
        ArenaKingCannon king = tower.gameObject.AddComponent<ArenaKingCannon>();
        king.Owner = tower;
        Landfall.TABS.UnitBlueprint blueprint = DM.ContentDatabase.Instance().GetAllUnitBlueprints()
            .First(b => b && b.name == "Cannon");
        RangeWeapon weapon = new[] { blueprint.RightWeapon, blueprint.LeftWeapon }
            .Where(w => w)
            .SelectMany(w => w.GetComponentsInChildren<RangeWeapon>(true))
            .First();
        king.ball = weapon.ObjectToSpawn;
        king.sound = (TFBGames.AudioPathData)AccessTools.Field(typeof(RangeWeapon), "soundPathData").GetValue(weapon);
        king.cannon = tower.Cannon.transform;
        king.barrel = king.cannon.GetComponentsInChildren<Transform>(true)
            .First(t => t.name.EndsWith("_King_Cannon_Barrel", StringComparison.Ordinal));
        king.supports = king.cannon.GetComponentsInChildren<Transform>(true)
            .First(t => t.name.EndsWith("_King_Cannon_SideSupports", StringComparison.Ordinal));
        if (!king.ball) {
            throw new InvalidOperationException("The native cannonball prefab is unavailable.");
        }
    }

    private void LateUpdate() {
        if (!Owner || Owner.Destroyed || !Owner.Ready || !Owner.KingReady) {
            return;
        }
        // A blocking boulder status pauses both aiming and reloading without resetting the timer.
        if (ArenaBoulderStatus.Blocks(Owner.Unit)) {
            return;
        }
        // The aim helper is created on the first active frame and again after RestoreAim clears
        // it. The first shot waits 0.5 seconds of aimed time.
        if (!deployed) {
            aiming = new ArenaCannonAim(cannon, barrel, supports, Owner.Unit.Team == Landfall.TABS.Team.Blue, 0.66095996f);
            deployed = true;
            timer = 0.5f;
        }
        Target = ArenaTowerTargets.Find(Owner, Target, ArenaTowerCombatPolicy.KingRange);
        // Losing the target resets the reload to 0.5 seconds and swings the cannon back, so a new
        // target is never fired on instantly.
        if (!Target) {
            timer = 0.5f;
            aiming.Return(Time.deltaTime);
            Muzzle = aiming.Muzzle;
            Owner.RefreshVisualBounds();
            return;
        }
        Vector3 aimPoint = Target.data.mainRig.position;
        // While the cannon is still turning, Muzzle and the timer are left as they were, so
        // reloading only counts down while the cannon is aimed.
        if (!aiming.Aim(aimPoint)) {
            return;
        }
        Muzzle = aiming.Muzzle;
        Owner.RefreshVisualBounds();
        if (Time.deltaTime <= 0f) {
            return;
        }
        timer -= Time.deltaTime * ArenaRadioactiveStatus.SpeedScale(Owner.Unit);
        if (timer > 0f) {
            return;
        }
        // Adding the 1.1 second interval carries over any overshoot, e.g. -0.05 becomes 1.05. The
        // clamp stops one long frame from queuing extra shots.
        timer += 1.1f;
        if (timer < 0f) {
            timer = 0f;
        }
        ArenaKingBullet.Fire(ball, Muzzle, Target, Owner);
        ServiceLocator.GetService<SoundPlayer>().PlaySoundEffectNonAlloc(sound, 1f, Muzzle,
            SoundEffectVariations.MaterialType.Default, null, 1f);
        Shots++;
    }

    /// <summary>
    /// Clearing deployed makes the next active LateUpdate build a fresh aim helper.
    /// </summary>
    internal void RestoreAim() {
        aiming?.Restore();
        aiming = null;
        deployed = false;
        Target = null;
    }

    private void OnDestroy() {
        RestoreAim();
    }
}

/// <summary>
/// A visual cannon shell that homes on its target and deals the king's damage on arrival.
/// </summary>
internal sealed class ArenaKingBullet : MonoBehaviour {
    internal ArenaTower Owner;
    internal Landfall.TABS.Unit Target;
    private Vector3 start;
    private Vector3 last;
    private float elapsed;
    private float duration;

    [ThreadStatic]
    internal static ArenaTower DamageOwner;

    /// <summary>
    /// The native projectile keeps its visuals, but its other scripts, colliders and physics are
    /// switched off so only this component moves it. Flight time is the horizontal distance divided
    /// by 18 with a 0.12 second floor, so 9 units takes 0.5 seconds.
    /// </summary>
    internal static void Fire(GameObject prefab, Vector3 muzzle, Landfall.TABS.Unit target, ArenaTower owner) {
        GameObject shell = Instantiate(prefab, muzzle, Quaternion.LookRotation(target.data.mainRig.position - muzzle));
        foreach (MonoBehaviour behaviour in shell.GetComponentsInChildren<MonoBehaviour>(true)) {
            if (behaviour && !(behaviour is Landfall.TABS.TeamColor) && !(behaviour is SetTeamColorOnStart)) {
                behaviour.enabled = false;
            }
        }
        foreach (Collider collider in shell.GetComponentsInChildren<Collider>(true)) {
            collider.enabled = false;
        }
        foreach (Rigidbody body in shell.GetComponentsInChildren<Rigidbody>(true)) {
            body.isKinematic = true;
            body.useGravity = false;
            body.detectCollisions = false;
        }
        TeamHolder.AddTeamHolder(shell, owner.Unit, null);
        ArenaKingBullet bullet = shell.AddComponent<ArenaKingBullet>();
        bullet.Owner = owner;
        bullet.Target = target;
        bullet.start = muzzle;
        bullet.last = target.data.mainRig.position;
        Vector3 flat = bullet.last - muzzle;
        flat.y = 0f;
        bullet.duration = Mathf.Max(0.12f, flat.magnitude / 18f);
        Destroy(shell, 5f);
    }

    private void Update() {
        if (!Owner || Owner.Destroyed) {
            Destroy(gameObject);
            return;
        }
        if (Time.deltaTime <= 0f) {
            return;
        }
        // The end point follows the living target and stays at its last position once it dies.
        if (Target && Target.data && !Target.data.Dead) {
            last = Target.data.mainRig.position;
        }
        elapsed += Time.deltaTime;
        Vector3 position = Vector3.Lerp(start, last, Mathf.Clamp01(elapsed / duration));
        Vector3 step = position - transform.position;
        // Facing changes only for steps longer than 0.01 units, which keeps LookRotation away from
        // a zero vector.
        if (step.sqrMagnitude > 0.0001f) {
            transform.rotation = Quaternion.LookRotation(step);
        }
        transform.position = position;
        if (elapsed < duration) {
            return;
        }
        if (Target && Target.data && !Target.data.Dead && Target.Team != Owner.Unit.Team) {
            HealthHandler health = Target.GetComponentInChildren<HealthHandler>();
            if (health) {
                // Saving and restoring in finally keeps the firing tower visible only during this
                // damage call and leaves any outer owner in place, even if TakeDamage throws.
                ArenaTower previous = DamageOwner;
                DamageOwner = Owner;
                try {
                    health.TakeDamage(50f, Vector3.zero, Owner.Unit, DamageType.Default);
                } finally {
                    DamageOwner = previous;
                }
            }
        }
        Destroy(gameObject);
    }
}
