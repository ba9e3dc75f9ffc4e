/*
 * Turns a spawned unit into a stationary, damageable building. Awake freezes its physics and
 * movement components. Start then runs Configure once, which hides helper renderers, recolours
 * red-team materials and disables existing colliders. Configure also builds a child damage object
 * with one box per local body and registers the building in the shared Active set unless it is a
 * preview sample. Each physics step re-pins its rigidbodies and ground position, and LateUpdate
 * tears the building down once when its unit dies. ArenaBuildingObstacles is invalidated whenever
 * live buildings or their hurtboxes change, and three Harmony patches link, create and place the
 * health bar.
 */
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using Landfall.TABC;
using Landfall.TABS;
using UnityEngine;

/// <summary>
/// The high execution order makes Unity run this component's callbacks after those of scripts with
/// a lower order, such as the default 0.
/// </summary>
[DefaultExecutionOrder(10000)]
internal sealed class ArenaPlaceableBuilding : MonoBehaviour
{
    public GameObject Visual;
    public Light Fire;
    public Vector3 LocalMin, LocalMax;
    public Bounds[] LocalBodies;
    public Vector3 ChimneyPosition;
    public float ChimneyRadius;
    public bool AllowAttack;
    public string AssetRevision;
    /// <summary>
    /// Placed, non-sample buildings; entries are removed on death or destruction.
    /// </summary>
    internal static readonly HashSet<ArenaPlaceableBuilding> Active = new HashSet<ArenaPlaceableBuilding>();
    internal BoxCollider DamageBody { get; private set; }
    /// <summary>
    /// Empty until Configure has built the hurtboxes.
    /// </summary>
    internal IReadOnlyList<Collider> DamageBodies => hurtboxes ?? System.Array.Empty<Collider>();
    private Unit unit;
    private Rigidbody[] bodies;
    private Collider[] hurtboxes;
    private Renderer[] renderers;
    private bool configured, dead;
    internal TABCUnitUI Bar;
    internal Unit Unit => unit;

    internal Bounds BodyBounds
    {
        get
        {
            Bounds bounds = new Bounds(transform.TransformPoint((LocalMin + LocalMax) * .5f), Vector3.zero);
            // Transforms all eight corners of the local box, so the world axis-aligned box
            // encloses a rotated building; bits 0, 1 and 2 of i pick max for x, y and z, so i = 5
            // gives (max x, min y, max z).
            for (int i = 0; i < 8; i++)
                bounds.Encapsulate(transform.TransformPoint(new Vector3(
                    (i & 1) == 0 ? LocalMin.x : LocalMax.x, (i & 2) == 0 ? LocalMin.y : LocalMax.y,
                    (i & 4) == 0 ? LocalMin.z : LocalMax.z)));
            return bounds;
        }
    }

    internal Vector3 BarPosition
    {
        get { Bounds bounds = BodyBounds;
            return new Vector3(bounds.center.x, bounds.max.y + .4f, bounds.center.z); }
    }
    internal bool Alive => unit && unit.data && !unit.data.Dead;
    internal bool CanBeAttackedBy(Unit attacker)
    {
        return Alive && attacker && attacker.data && !attacker.data.Dead && attacker.Team != unit.Team;
    }
    internal Vector3 AimPoint(Vector3 from)
    {
        // The nearest point on the local box is only a fallback: the first usable hurtbox beats
        // the infinite starting distance, and after that the closest hurtbox point wins.
        Vector3 best = ArenaBuildingCombatGeometry.ClosestPoint(transform, LocalMin, LocalMax, from);
        float bestDistance = float.PositiveInfinity;
        foreach (Collider col in DamageBodies)
            if (col && col.enabled && col.gameObject.activeInHierarchy)
            {
                Vector3 point = col.ClosestPoint(from);
                float distance = (point - from).sqrMagnitude;
                if (distance < bestDistance) { bestDistance = distance; best = point; }
            }
        return best;
    }
    internal static bool HiddenProxy(Renderer renderer)
    {
        ArenaPlaceableBuilding owner = renderer.GetComponentInParent<ArenaPlaceableBuilding>();
        // True for renderers under a building but outside its Visual, the same renderers Configure
        // switches off.
        return owner && owner.Visual && !renderer.transform.IsChildOf(owner.Visual.transform);
    }
    private void Awake() { Freeze(gameObject); }
    private void Start() { Configure(); }
    private void OnDestroy()
    {
        // Invalidates only if this instance was still registered, so a building already removed on
        // death does not invalidate twice.
        if (Active.Remove(this)) ArenaBuildingObstacles.Invalidate();
    }

    internal void Configure()
    {
        // Later calls return at once, so the damage object is built only once.
        if (configured) return; configured = true;
        unit = GetComponent<Unit>();
        renderers = Visual.GetComponentsInChildren<Renderer>(true);
        // For red-team units, materials with an entry in RedMaterials are swapped; all others are
        // kept.
        foreach (Renderer renderer in renderers)
            if (unit.Team == Team.Red)
                renderer.sharedMaterials = renderer.sharedMaterials.Select(m => ArenaBuildingUnits.RedMaterials.TryGetValue(m, out Material red) ? red : m).ToArray();

        // Only the visual mesh is rendered; the holder's helper proxies stay hidden.
        foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            if (!renderer.transform.IsChildOf(Visual.transform)) { renderer.enabled = false; renderer.forceRenderingOff = true; }
        if (!AllowAttack)
            foreach (Weapon weapon in GetComponentsInChildren<Weapon>(true)) weapon.gameObject.SetActive(false);

        // Vanilla damage is collider-based (Hurtbox -> Damagable). Use only the visual's
        // own box as one rigid entity while the combat holder stays hidden.
        foreach (Collider col in GetComponentsInChildren<Collider>(true)) col.enabled = false;
        GameObject damage = new GameObject(name + " damage body");
        damage.layer = 0;
        HealthHandler health = GetComponentInChildren<HealthHandler>(true);
        damage.transform.SetParent(health.transform, false);
        damage.transform.SetPositionAndRotation(transform.position, transform.rotation);
        Vector3 healthScale = health.transform.lossyScale, ownScale = transform.lossyScale;
        // Divides out the parent's scale per axis so the damage object's world scale matches the
        // root's: a root scale of 2 under a health scale of 0.5 gives a local scale of 4.
        damage.transform.localScale = new Vector3(ownScale.x / healthScale.x, ownScale.y / healthScale.y, ownScale.z / healthScale.z);
        Bounds[] localBodies = LocalBodies;
        // With no explicit bodies, one box spanning LocalMin to LocalMax is used.
        if (localBodies == null || localBodies.Length == 0)
            localBodies = new[] { new Bounds((LocalMin + LocalMax) * .5f, LocalMax - LocalMin) };
        hurtboxes = new Collider[localBodies.Length];
        for (int i = 0; i < localBodies.Length; i++)
        {
            BoxCollider collider = damage.AddComponent<BoxCollider>();
            collider.center = localBodies[i].center;
            collider.size = localBodies[i].size;
            hurtboxes[i] = collider;
            // The first box is exposed as DamageBody; RemoveBody can later disable any box on its
            // own.
            if (i == 0) DamageBody = collider;
        }
        Rigidbody body = damage.AddComponent<Rigidbody>();
        body.useGravity = false; body.mass = 10000f;
        // A frozen, gravity-free, heavy body keeps the boxes together as one fixed rigid entity.
        body.constraints = RigidbodyConstraints.FreezeAll;
        damage.AddComponent<DamageMultiplier>().multiplier = 1f;
        // Thickness is the smaller horizontal half-extent of the world bounds.
        unit.thickness = Mathf.Min(BodyBounds.extents.x, BodyBounds.extents.z);
        unit.data.canFall = false; unit.data.takeFallDamage = false;
        // Collected after the damage Rigidbody exists, so FixedUpdate pins it as well; Freeze runs
        // again to cover it.
        bodies = GetComponentsInChildren<Rigidbody>(true);
        Freeze(gameObject);
        ArenaForgeSmoke.Attach(this);
        // Preview samples are never added to Active, and the bar patch below skips them too.
        if (!ArenaPreviewNative.IsSample(this))
        {
            Active.Add(this);
            ArenaBuildingObstacles.Invalidate();
            ArenaFriendlyProjectileBody.BuildingPlaced(this);
        }
    }

    internal static void Freeze(GameObject root)
    {
        // Every body loses gravity and is fully constrained, but only non-kinematic bodies have
        // their velocities zeroed.
        foreach (Rigidbody body in root.GetComponentsInChildren<Rigidbody>(true))
        {
            body.useGravity = false;
            body.constraints = RigidbodyConstraints.FreezeAll;
            if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
        }
        foreach (MovementHandler component in root.GetComponentsInChildren<MovementHandler>(true)) component.enabled = false;
        foreach (StepHandler component in root.GetComponentsInChildren<StepHandler>(true)) component.enabled = false;
        foreach (Balance component in root.GetComponentsInChildren<Balance>(true)) component.enabled = false;
        foreach (RotationHandler component in root.GetComponentsInChildren<RotationHandler>(true)) component.enabled = false;
        foreach (HoldingHandler component in root.GetComponentsInChildren<HoldingHandler>(true)) component.enabled = false;
        foreach (Animator component in root.GetComponentsInChildren<Animator>(true)) component.enabled = false;
        // Looked up on the root only, so weapon handlers stay enabled just when the root is a
        // building that allows attack.
        ArenaPlaceableBuilding building = root.GetComponent<ArenaPlaceableBuilding>();
        foreach (WeaponHandler component in root.GetComponentsInChildren<WeaponHandler>(true))
            component.enabled = building && building.AllowAttack;
        foreach (EyeSpawner component in root.GetComponentsInChildren<EyeSpawner>(true)) component.enabled = false;
        foreach (UnitSounds component in root.GetComponentsInChildren<UnitSounds>(true))
        {
            component.enabled = false;
            component.VocalPathData = new TFBGames.AudioPathData("", "", 1f, 1f);
            component.DeathPathData = new TFBGames.AudioPathData("", "", 1f, 1f);
            component.FootPathData = new TFBGames.AudioPathData("", "", 1f, 1f);
        }
        // All audio is stopped and disabled, except sources under a Weapon on a building that
        // allows attack.
        foreach (AudioSource component in root.GetComponentsInChildren<AudioSource>(true))
            if (!building || !building.AllowAttack || !component.GetComponentInParent<Weapon>())
                { component.Stop(); component.enabled = false; }
    }
    internal void RemoveBody(int index)
    {
        // Out-of-range indices are ignored, and so is every index while LocalBodies is null, which
        // includes the fallback single box.
        if (hurtboxes == null || LocalBodies == null || index < 0 || index >= hurtboxes.Length) return;
        if (hurtboxes[index]) hurtboxes[index].enabled = false;
        ArenaBuildingObstacles.Invalidate();
    }

    private void FixedUpdate()
    {
        if (!configured || !unit || !unit.data) return;
        // Reapplied each physics step to every collected body that still exists.
        foreach (Rigidbody body in bodies)
            if (body)
            {
                body.constraints = RigidbodyConstraints.FreezeAll; body.useGravity = false;
                if (!body.isKinematic) { body.velocity = Vector3.zero; body.angularVelocity = Vector3.zero; }
            }
        // Pins the unit's ground positions to the building root and clears its movement input on
        // every step.
        unit.data.groundPosition = unit.data.groundMapPosition = transform.position;
        if (unit.Input) unit.Input.inputDirection = Vector3.zero;
    }
    internal bool Overlaps(ArenaPlacementTargeting.UnitFootprint footprint, Vector3 point)
    {
        if (!Alive) return false;
        Bounds b = BodyBounds;
        // The gap is 0.5 against a building footprint and 0.1 otherwise; with extents.x 1, HalfX
        // 0.5 and gap 0.5, the footprint overlaps on x when the centres are less than 2 apart, and
        // z is tested the same way.
        float gap = footprint.Building ? .5f : .1f;
        return Mathf.Abs(point.x - b.center.x) < b.extents.x + footprint.HalfX + gap
            && Mathf.Abs(point.z - b.center.z) < b.extents.z + footprint.HalfZ + gap;
    }
    private void LateUpdate()
    {
        if (!configured || !unit || !unit.data) return;
        // The dead flag makes the teardown run only once, on the first LateUpdate after the unit
        // dies.
        if (!dead && unit.data.Dead)
        {
            dead = true; Visual.SetActive(false);
            foreach (Collider collider in hurtboxes)
                if (collider) collider.enabled = false;
            if (Fire) Fire.enabled = false;
            foreach (Weapon weapon in GetComponentsInChildren<Weapon>(true)) weapon.gameObject.SetActive(false);
            Active.Remove(this);
            ArenaBuildingObstacles.Invalidate();
        }
    }
}

// Unity's Start order relative to the inactive holder's Awake is not a contract;
// attach the generic bar during Init once the building has deterministic state.
[HarmonyPatch(typeof(TABCUnitUI), nameof(TABCUnitUI.Init))]
internal static class ArenaBuildingHealthbarInit
{
    /// <summary>
    /// Runs for every health bar; only bars initialised for a building unit are linked to it.
    /// </summary>
    private static void Postfix(TABCUnitUI __instance, Unit unit)
    {
        ArenaPlaceableBuilding building = unit ? unit.GetComponent<ArenaPlaceableBuilding>() : null;
        if (building) building.Bar = __instance;
    }
}

[HarmonyPatch(typeof(UnitHealthbars), "HandleUnitSpawned")]
internal static class ArenaBuildingEnsureHealthbar
{
    private static void Postfix(UnitHealthbars __instance, Unit unit)
    {
        ArenaPlaceableBuilding building = unit ? unit.GetComponent<ArenaPlaceableBuilding>() : null;
        // Skips buildings that already have a bar, and preview samples.
        if (!building || building.Bar || ArenaPreviewNative.IsSample(unit)) return;
        // Reads the private healthBar prefab by reflection; the Init call on the new bar lets
        // ArenaBuildingHealthbarInit link it.
        GameObject prefab = AccessTools.Field(typeof(UnitHealthbars), "healthBar").GetValue(__instance) as GameObject;
        if (prefab) Object.Instantiate(prefab).GetComponent<TABCUnitUI>().Init(unit);
    }
}

[HarmonyPatch(typeof(TABCUnitUI), "LateUpdate")]
internal static class ArenaBuildingHealthbarPosition
{
    private static void Postfix(TABCUnitUI __instance)
    {
        // While an ArenaSession is current, the bar keeps its own placement.
        if (ArenaSession.Current) return;
        foreach (ArenaPlaceableBuilding building in ArenaPlaceableBuilding.Active)
            if (building && building.Bar == __instance && Camera.main)
                { __instance.transform.SetPositionAndRotation(building.BarPosition, Camera.main.transform.rotation); return; }
    }
}
