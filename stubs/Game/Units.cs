// Stand-in for the game's unit-side types: units, blueprints, teams, health, the body handlers, the humanoid unit base and the sandbox placement controls (Landfall.TABS and global).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using DM;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.AI.Components.Tags;
using TFBGames;
using UnityEngine;

namespace Landfall.TABS
{
    public enum Team { Red, Blue }

    /// <summary>A unit: its body data, team, blueprint and attack loop.</summary>
    public class Unit : MonoBehaviour
    {
        [SerializeField] private DatabaseEntity m_entity;
        [SerializeField] private PlacementSquare m_placementSquare;
        [SerializeField] private Mesh m_placementMesh;
        public DatabaseEntity Entity => m_entity;
        public PlacementSquare PlacementSquare => m_placementSquare;
        public Mesh PlacementMesh => m_placementMesh;

        public DataHandler data;
        public UnitAPI api;
        public UnitBlueprint unitBlueprint;
        public WeaponHandler WeaponHandler;
        public GeneralInput Input;
        public Team Team;
        public bool dead, isUnitCopy, IsRider, IsRemotelyControlled;
        public float thickness = 0.5f, m_AttackDistance = 1.5f, m_PreferedDistance = 0.5f, turnSpeedMultiplier = 1f;
        public float attackCounter;
        private float lowestAttackTimeOfWeapons = 1f;
        public Vector3 unitConfusion;
        public GameObject[] spawnedObjects;
        public object RuntimeReference;
        public float damageDealt;
        private bool frozen;
        private GameObject healthBar;

        private void Awake()
        {
            if (!data) data = GetComponentInChildren<DataHandler>(true);
            if (!WeaponHandler) WeaponHandler = GetComponentInChildren<WeaponHandler>(true);
            if (!Input) Input = GetComponentInChildren<GeneralInput>(true);
            if (!api) api = GetComponent<UnitAPI>();
            if (data) { data.unit = this; data.team = Team; }
            ServiceLocator.GetService<UnitsSpawnMonitor>()?.OnUnitAwake(this);
        }

        private void Start() { }

        private void OnDestroy() => ServiceLocator.GetService<UnitsSpawnMonitor>()?.OnUnitDestroyed(this);

        /// <summary>Counts toward the next attack and attacks the target the AI handed to the data once it is in range.</summary>
        private void Update()
        {
            if (dead || frozen) return;
            attackCounter += Time.deltaTime;
            if (data && !data.Dead && data.targetMainRig && data.inRange && (!api || api.Active))
                Attack(data.targetMainRig.position, data.targetMainRig, Vector3.zero);
        }

        /// <summary>Refreshes team-dependent parts after the blueprint set the team.</summary>
        internal void SetTeam(Team team)
        {
            Team = team;
            if (data) data.team = team;
            foreach (TeamColor color in GetComponentsInChildren<TeamColor>(true)) color.SetTeamColor(team);
        }

        internal void RecalculateAttackTime()
        {
            float lowest = float.MaxValue;
            foreach (Weapon weapon in GetComponentsInChildren<Weapon>(true)) lowest = Mathf.Min(lowest, weapon.internalCooldown);
            lowestAttackTimeOfWeapons = lowest == float.MaxValue ? 1f : lowest;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Attack(Vector3 position, Rigidbody targetRig, Vector3 forcedDirection)
        {
            if (dead || !WeaponHandler || attackCounter * WeaponHandler.attackSpeedMultiplier < lowestAttackTimeOfWeapons / 2f) return;
            attackCounter = 0f;
            WeaponHandler.Attack(position, targetRig, forcedDirection, WeaponHandler.ForceWeapon.none);
        }

        public void DealDamage(float damage) => damageDealt += damage;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void FreezeBody()
        {
            frozen = true;
            if (!data) return;
            foreach (Rigidbody rig in data.allRigs) if (rig) rig.isKinematic = true;
            // A body held from its spawn on still knows the ground under it.
            if (StandingHandler.Ground(data, out RaycastHit ground)) data.TouchGround(ground.point, ground.normal, data.mainRig);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UnfreezeBody()
        {
            frozen = false;
            if (data) data.HoldBody(!data.Dead);
        }

        public void InitializeHealthBar(Component bar) { healthBar = bar ? bar.gameObject : null; }
        public void SetHealthBarActive(bool active) { if (healthBar) healthBar.SetActive(active); }

        public void DestroyUnit()
        {
            dead = true;
            foreach (GameObject spawned in spawnedObjects ?? Array.Empty<GameObject>()) if (spawned && spawned != gameObject) Destroy(spawned);
            Destroy(gameObject);
        }
    }

    /// <summary>The recipe of a unit: base body, weapons, multipliers and cost.</summary>
    public class UnitBlueprint : ScriptableObject
    {
        [SerializeField] private DatabaseEntity m_entity;
        [SerializeField] private UnitBlueprint[] Riders;
        [SerializeField] private AudioPathData vocalPathData, deathPathData, footPathData;
        public DatabaseEntity Entity => m_entity;
        public string Name { get => m_entity?.Name ?? name; set { if (m_entity != null) m_entity.Name = value; name = value; } }
        public UnitBlueprint[] UnitRiders => Riders;

        public GameObject UnitBase;
        public GameObject RightWeapon, LeftWeapon;
        /// <summary>The weapon a unit without weapons fights with (the game's fists), made with the content.</summary>
        public GameObject fistRef = WeaponPrefabs.Fist;
        public PropItemData RightWeaponData, LeftWeaponData;
        public ProjectileEntity rightProjectile, leftProjectile;
        public GameObject[] m_props = Array.Empty<GameObject>();
        public PropItemData[] m_propData = Array.Empty<PropItemData>();
        public GameObject[] objectsToSpawnAsChildren = Array.Empty<GameObject>();
        public UnitBlueprint Mount;
        public List<IMovementComponent> MovementComponents = new List<IMovementComponent>();
        public ITargetingComponent TargetingComponent;
        public string UnitDescription = "";
        public VoiceBundle voiceBundle;
        public float health = 100f, sizeMultiplier = 1f, massMultiplier = 1f, movementSpeedMuiltiplier = 1f, attackSpeedMultiplier = 1f,
            damageMultiplier = 1f, rangeMultiplier = 1f, balanceMultiplier = 1f, balanceForceMultiplier = 1f, dragMultiplier = 1f,
            neckLimitMultiplier = 1f, ArmLimitMultiplier = 1f, minSizeRandom = 1f, maxSizeRandom = 1f, TurnSpeed = 1f, weaponSeparation = 0.5f,
            VoicePitch = 1f, animationMultiplier = 1f, stepMultiplier = 1f;
        public int customCost, forceCost;
        public bool useCustomCost, forceNoRandomSize, excludeFromWinCondition, holdinigWithTwoHands, scaleWeapons = true, removeCloseRangeMiss;
        private bool isCustomUnit;
        private string filePath, iconPath;

        public AudioPathData VocalPathData { get => vocalPathData; set => vocalPathData = value; }
        public AudioPathData DeathPathData { get => deathPathData; set => deathPathData = value; }
        public AudioPathData FootPathData { get => footPathData; set => footPathData = value; }
        public string VocalRef => vocalPathData?.Path;
        public string DeathRef => deathPathData?.Path;
        public bool IsCustomUnit => isCustomUnit;
        public string FilePath => filePath;
        public string IconPath => iconPath;

        public void SetCustomUnit(int version, string path) { isCustomUnit = true; filePath = path; }
        public void SetIconPath(string path) => iconPath = path;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetCustomRider(UnitBlueprint[] riders) => Riders = riders;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetNoCustomRider() => Riders = null;

        /// <summary>Copies every setting of another blueprint into this one.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetValues(UnitBlueprint blueprint)
        {
            if (blueprint == null) return;
            DatabaseEntity entity = m_entity;
            string ownName = name;
            foreach (var field in typeof(UnitBlueprint).GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic))
                if (field.DeclaringType == typeof(UnitBlueprint)) field.SetValue(this, field.GetValue(blueprint));
            m_entity = entity;
            name = ownName;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public uint GetUnitCost(bool includeRiders = true)
        {
            uint cost = useCustomCost ? (uint)Mathf.Max(0, customCost) : GetAutoCost(false);
            if (includeRiders) foreach (UnitBlueprint rider in Riders ?? Array.Empty<UnitBlueprint>()) if (rider) cost += rider.GetUnitCost(true);
            return cost;
        }

        /// <summary>A plain cost from health, damage, speed and size.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public uint GetAutoCost(bool includeRiders = true)
        {
            if (forceCost != 0) return (uint)Mathf.Max(0, forceCost);
            float value = health * 0.5f * damageMultiplier * Mathf.Max(0.1f, attackSpeedMultiplier) * Mathf.Max(0.1f, movementSpeedMuiltiplier) * sizeMultiplier;
            if (RightWeapon || LeftWeapon) value *= 1.5f;
            uint cost = (uint)Mathf.Max(10, Mathf.RoundToInt(value / 10f) * 10);
            if (includeRiders) foreach (UnitBlueprint rider in Riders ?? Array.Empty<UnitBlueprint>()) if (rider) cost += rider.GetAutoCost(true);
            return cost;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public SerializedUnitBlueprint SerializedUnit(DatabaseID id)
        {
            return new SerializedUnitBlueprint
            {
                m_id = id, m_name = Name, m_unitBase = UnitBase && UnitBase.GetComponent<Unit>()?.Entity != null ? UnitBase.GetComponent<Unit>().Entity.GUID : default,
                health = health, m_sizeMultiplier = sizeMultiplier, m_massMultiplier = massMultiplier, m_movementSpeedMuiltiplier = movementSpeedMuiltiplier,
                m_attackSpeedMultiplier = attackSpeedMultiplier, m_damageMultiplier = damageMultiplier,
                m_rightWeapon = ItemId(RightWeapon), m_leftWeapon = ItemId(LeftWeapon),
                m_rightProjectile = rightProjectile && rightProjectile.Entity != null ? rightProjectile.Entity.GUID : default,
                m_leftProjectile = leftProjectile && leftProjectile.Entity != null ? leftProjectile.Entity.GUID : default,
                m_props = (m_props ?? Array.Empty<GameObject>()).Select(ItemId).ToArray(), m_propData = m_propData ?? Array.Empty<PropItemData>(),
                m_abilities = (objectsToSpawnAsChildren ?? Array.Empty<GameObject>()).Select(ItemId).ToArray(),
                m_rider = Riders?.FirstOrDefault()?.Entity?.GUID ?? default,
                m_movementTypes = (MovementComponents ?? new List<IMovementComponent>()).Select(c => c.GetType().AssemblyQualifiedName).ToArray(),
                m_targetingType = TargetingComponent?.GetType().AssemblyQualifiedName,
                useCustomCost = useCustomCost, customCost = customCost,
            };
        }

        private static DatabaseID ItemId(GameObject item) => item && item.GetComponent<CharacterItem>() ? item.GetComponent<CharacterItem>().Entity.GUID : default;

        /// <summary>Builds a blueprint from saved data, taking the base body and items from the content database and asset loader.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static UnitBlueprint DeserializedUnit(SerializedUnitBlueprint data, AssetLoader assetLoader, LandfallContentDatabase database)
        {
            if (data == null) return null;
            GameObject Item(DatabaseID id) => id.Equals(default(DatabaseID)) ? null : assetLoader?.LoadAsset<GameObject>(id);
            var blueprint = new UnitBlueprint { name = data.m_name ?? "" };
            blueprint.m_entity = new DatabaseEntity(data.m_id, data.m_name ?? "");
            blueprint.UnitBase = database?.GetUnitBase(data.m_unitBase);
            blueprint.health = data.health; blueprint.sizeMultiplier = data.m_sizeMultiplier; blueprint.massMultiplier = data.m_massMultiplier;
            blueprint.movementSpeedMuiltiplier = data.m_movementSpeedMuiltiplier; blueprint.attackSpeedMultiplier = data.m_attackSpeedMultiplier;
            blueprint.damageMultiplier = data.m_damageMultiplier;
            blueprint.RightWeapon = Item(data.m_rightWeapon); blueprint.LeftWeapon = Item(data.m_leftWeapon);
            blueprint.rightProjectile = Item(data.m_rightProjectile)?.GetComponent<ProjectileEntity>();
            blueprint.leftProjectile = Item(data.m_leftProjectile)?.GetComponent<ProjectileEntity>();
            blueprint.m_props = (data.m_props ?? Array.Empty<DatabaseID>()).Select(Item).Where(p => p).ToArray();
            blueprint.m_propData = data.m_propData ?? Array.Empty<PropItemData>();
            blueprint.objectsToSpawnAsChildren = (data.m_abilities ?? Array.Empty<DatabaseID>()).Select(Item).Where(p => p).ToArray();
            blueprint.MovementComponents = (data.m_movementTypes ?? Array.Empty<string>()).Select(Type.GetType).Where(t => t != null)
                .Select(t => Activator.CreateInstance(t) as IMovementComponent).Where(c => c != null).ToList();
            Type targeting = string.IsNullOrEmpty(data.m_targetingType) ? null : Type.GetType(data.m_targetingType);
            if (targeting != null) blueprint.TargetingComponent = Activator.CreateInstance(targeting) as ITargetingComponent;
            blueprint.useCustomCost = data.useCustomCost; blueprint.customCost = data.customCost;
            UnitBlueprint rider = data.m_rider.Equals(default(DatabaseID)) ? null : database?.GetUnitBlueprint(data.m_rider);
            if (rider) blueprint.Riders = new[] { rider };
            blueprint.isCustomUnit = true;
            return blueprint;
        }

        /// <summary>
        /// Spawns the unit: the base body at the position, its weapons, props and additional objects,
        /// then its riders. Returns every root object made.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public GameObject[] Spawn(Vector3 posistion, Quaternion rotation, Team team, out Unit unitToSpawn, float sizeMultiplier = 1f,
            bool isCampaignUnit = false, bool spawnRiders = true, int unitCopyLevel = 0, Unit rootUnit = null)
        {
            unitToSpawn = null;
            if (!UnitBase) return Array.Empty<GameObject>();
            var objects = new List<GameObject>();
            GameObject body = Instantiate(UnitBase, posistion, rotation);
            body.name = Name;
            objects.Add(body);
            float size = this.sizeMultiplier * sizeMultiplier * (forceNoRandomSize ? 1f : UnityEngine.Random.Range(minSizeRandom, maxSizeRandom));
            if (Mathf.Abs(size - 1f) > 0.0001f) body.transform.localScale *= size;
            Unit unit = body.GetComponent<Unit>() ?? body.AddComponent<Unit>();
            unitToSpawn = unit;
            unit.unitBlueprint = this;
            unit.isUnitCopy = unitCopyLevel > 0;
            DataHandler data = unit.data ? unit.data : body.GetComponentInChildren<DataHandler>(true) ?? body.AddComponent<DataHandler>();
            unit.data = data;
            data.unit = unit;
            data.maxHealth = data.health = health;
            data.healthHandler = body.GetComponentInChildren<HealthHandler>(true) ?? body.AddComponent<HealthHandler>();
            data.healthHandler.data = data;
            unit.SetTeam(team);
            foreach (TeamHolder holder in body.GetComponentsInChildren<TeamHolder>(true)) holder.team = team;
            ValidateAudioPaths();
            foreach (UnitSounds sounds in body.GetComponentsInChildren<UnitSounds>(true))
            {
                if (!string.IsNullOrEmpty(vocalPathData?.Effect)) { sounds.VocalPathData = vocalPathData; sounds.Pitch = VoicePitch; }
                if (!string.IsNullOrEmpty(deathPathData?.Effect)) sounds.DeathPathData = deathPathData;
                if (!string.IsNullOrEmpty(footPathData?.Effect)) sounds.FootPathData = footPathData;
            }

            HoldingHandler holding = body.GetComponentInChildren<HoldingHandler>(true);
            if (RightWeapon) SetWeapon(unit, team, RightWeapon, RightWeaponData, HoldingHandler.HandType.Right, rotation, objects, false);
            if (LeftWeapon) SetWeapon(unit, team, LeftWeapon, LeftWeaponData, HoldingHandler.HandType.Left, rotation, objects, false);
            if (!RightWeapon && !LeftWeapon && fistRef) SetWeapon(unit, team, fistRef, null, HoldingHandler.HandType.Right, rotation, objects, false);
            for (int i = 0; i < (m_props?.Length ?? 0); i++)
                if (m_props[i]) Instantiate(m_props[i], body.transform.position, body.transform.rotation, body.transform).GetComponent<CharacterItem>()?.SetPropData(i < m_propData.Length ? m_propData[i] : null);
            TrySpawnAdditionalObjects(unit);
            unit.RecalculateAttackTime();
            if (unit.m_AttackDistance <= 0f) unit.m_AttackDistance = 1.5f;
            unit.m_AttackDistance *= rangeMultiplier;

            MountPos[] seats = body.GetComponentsInChildren<MountPos>(true);
            int seated = 0;
            if (spawnRiders)
                foreach (UnitBlueprint riderBlueprint in Riders ?? Array.Empty<UnitBlueprint>())
                {
                    if (!riderBlueprint) continue;
                    GameObject[] riderObjects = riderBlueprint.Spawn(posistion + Vector3.up * 1.5f, rotation, team, out Unit rider, sizeMultiplier, isCampaignUnit, true, unitCopyLevel, unit);
                    if (rider)
                    {
                        rider.IsRider = true;
                        Mount mount = rider.GetComponent<Mount>() ?? rider.gameObject.AddComponent<Mount>();
                        (rider.GetComponent<Rider>() ?? rider.gameObject.AddComponent<Rider>()).mount = mount;
                        mount.EnterMount(data, seats.ElementAtOrDefault(seated++));
                    }
                    objects.AddRange(riderObjects);
                }
            unit.spawnedObjects = objects.ToArray();
            return unit.spawnedObjects;
        }

        /// <summary>Places a weapon in a hand of the unit and hands it the unit's data.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public Weapon SetWeapon(Unit unit, Team team, GameObject weaponObject, PropItemData weaponData, HoldingHandler.HandType handType,
            Quaternion rotation, List<GameObject> objects, bool isUnitEditor = false)
        {
            if (!unit || !weaponObject) return null;
            HoldingHandler holding = unit.GetComponentInChildren<HoldingHandler>(true);
            bool right = handType == HoldingHandler.HandType.Right;
            Rigidbody hand = holding ? (right ? holding.rightHand : holding.leftHand) : null;
            Vector3 position = hand ? hand.transform.position : unit.transform.position + unit.transform.right * (right ? weaponSeparation : -weaponSeparation);
            GameObject spawned = Instantiate(weaponObject, position, rotation, unit.transform);
            objects?.Add(spawned);
            WeaponItem item = spawned.GetComponent<WeaponItem>();
            if (item) { item.Initialize(team); if (weaponData != null) item.SetPropData(weaponData); }
            Weapon weapon = spawned.GetComponent<Weapon>() ?? spawned.GetComponentInChildren<Weapon>(true);
            foreach (TeamHolder holder in spawned.GetComponentsInChildren<TeamHolder>(true)) { holder.team = team; holder.spawner = unit.gameObject; }
            if (weapon)
            {
                weapon.connectedData = unit.data;
                weapon.internalCooldown /= Mathf.Max(0.01f, attackSpeedMultiplier);
                weapon.maxRange *= rangeMultiplier;
                unit.m_AttackDistance = Mathf.Max(unit.m_AttackDistance, weapon.maxRange + unit.thickness);
                if (weapon is RangeWeapon) unit.m_PreferedDistance = Mathf.Max(unit.m_PreferedDistance, weapon.maxRange * 0.8f);
            }
            Holdable holdable = spawned.GetComponent<Holdable>();
            if (holding && holdable) holding.StartHolding(holdable, handType);
            WeaponHandler handler = unit.WeaponHandler ? unit.WeaponHandler : unit.GetComponentInChildren<WeaponHandler>(true) ?? unit.gameObject.AddComponent<WeaponHandler>();
            unit.WeaponHandler = handler;
            if (weapon) { if (right) handler.rightWeapon = weapon; else handler.leftWeapon = weapon; }
            return weapon;
        }

        /// <summary>Spawns the blueprint's abilities and other child objects onto the unit.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void TrySpawnAdditionalObjects(Unit unitToSpawn)
        {
            if (!unitToSpawn) return;
            Transform root = unitToSpawn.transform;
            foreach (GameObject item in objectsToSpawnAsChildren ?? Array.Empty<GameObject>())
            {
                if (!item) continue;
                GameObject spawned = Instantiate(item, root.position, root.rotation, root);
                foreach (TeamHolder holder in spawned.GetComponentsInChildren<TeamHolder>(true)) { holder.team = unitToSpawn.Team; holder.spawner = unitToSpawn.gameObject; }
            }
        }

        /// <summary>Gives the blueprint valid (possibly empty) vocal, death and foot sound references.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ValidateAudioPaths()
        {
            vocalPathData ??= new AudioPathData("", "", 1f, 1f);
            deathPathData ??= new AudioPathData("", "", 1f, 1f);
            footPathData ??= new AudioPathData("", "", 1f, 1f);
        }
    }

    /// <summary>Paints renderers with the colour of their team.</summary>
    public class TeamColor : MonoBehaviour
    {
        public Material redMaterial, blueMaterial;
        public int materialID;
        [SerializeField] private Team m_currentTeam;

        internal void SetTeamColor(Team team) => UpdateTeamColors((int)team);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void UpdateTeamColors(int value)
        {
            m_currentTeam = (Team)value;
            Material material = value == 0 ? redMaterial : blueMaterial;
            if (!material) return;
            Renderer renderer = GetComponent<Renderer>();
            if (!renderer) return;
            Material[] materials = renderer.sharedMaterials;
            if (materialID >= 0 && materialID < materials.Length) { materials[materialID] = material; renderer.sharedMaterials = materials; }
        }
    }

    /// <summary>The footprint of a unit on the placement grid.</summary>
    [Serializable]
    public struct PlacementSquare
    {
        [SerializeField] private Vector3 m_size, m_offset;
        public Vector3 Size => m_size;
        public Vector3 Offset => m_offset;
    }

    /// <summary>A voice of the unit creator: vocal and death sound references.</summary>
    public class VoiceBundle : ScriptableObject
    {
        public string VocalRef, DeathRef;
        public DatabaseEntity Entity;
    }

    /// <summary>A projectile asset with its database entry.</summary>
    public class ProjectileEntity : MonoBehaviour
    {
        [SerializeField] private DatabaseEntity m_entity;
        public DatabaseEntity Entity => m_entity;
    }
}

public enum DamageType { Default, None, Generic, Fall, Explosion, Fire, Poison }

/// <summary>The body data of a unit: rigs, health, target and movement state.</summary>
public class DataHandler : MonoBehaviour
{
    public Landfall.TABS.Unit unit;
    public Landfall.TABS.Team team;
    public Rigidbody mainRig, targetMainRig, hip;
    public Rigidbody[] allRigs = Array.Empty<Rigidbody>();
    public Transform torso, head, characterForwardObject, leftHand, rightHand, leftArm, rightArm, legLeft, legRight;
    public DataHandler targetData;
    public HealthHandler healthHandler;
    public GeneralInput input;
    public float health = 100f, maxHealth = 100f, distanceToTarget = float.MaxValue, muscleControl = 1f, sinceGrounded, baseHeight = 1.5f, immunityForSeconds;
    public bool Dead, inRange, CanSeeTarget, takeFallDamage = true, canFall = true, isGrounded = true, playingStaticAnim;
    public Vector3 groundPosition, groundMapPosition, lastPos, currentVelocity, lookDirectionIntent, groundNormal = Vector3.up;

    private void Awake()
    {
        if (!unit) unit = GetComponentInParent<Landfall.TABS.Unit>();
        if (!mainRig) mainRig = GetComponentInChildren<Rigidbody>(true);
        if (allRigs.Length == 0) allRigs = GetComponentsInChildren<Rigidbody>(true);
        if (!hip) hip = mainRig;
        if (!torso && mainRig) torso = mainRig.transform;
        if (!characterForwardObject) characterForwardObject = torso ? torso : transform;
        if (!healthHandler) healthHandler = GetComponentInChildren<HealthHandler>(true);
        if (!input) input = GetComponentInChildren<GeneralInput>(true);
        HoldBody(!Dead);
    }

    /// <summary>
    /// While alive the muscles hold the pose: the main rig is the one moving body, kept upright,
    /// and the other body parts follow it; a dead body goes limp (every part falls on its own).
    /// </summary>
    /// <summary>True while the unit rides a mount (which carries it).</summary>
    internal bool Mounted => unit && unit.GetComponent<Mount>() is Mount mount && mount.IsMounted;

    internal void HoldBody(bool alive)
    {
        foreach (Rigidbody rig in allRigs) if (rig && rig != mainRig) rig.isKinematic = alive;
        if (!mainRig) return;
        mainRig.isKinematic = false;
        mainRig.constraints = alive ? RigidbodyConstraints.FreezeRotationX | RigidbodyConstraints.FreezeRotationZ : RigidbodyConstraints.None;
    }

    private void Update() => BatchedUpdate();

    /// <summary>Records ground contact from a body part's collision.</summary>
    public void TouchGround(Vector3 point, Vector3 normal, Rigidbody rig)
    {
        isGrounded = true;
        sinceGrounded = 0f;
        groundNormal = normal;
        groundPosition = point;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedUpdate()
    {
        if (immunityForSeconds > 0f) immunityForSeconds -= Time.deltaTime;
        sinceGrounded += Time.deltaTime;
        if (!mainRig) return;
        currentVelocity = mainRig.velocity;
        lastPos = mainRig.position;
        groundPosition = new Vector3(lastPos.x, groundPosition.y, lastPos.z);
    }
}

/// <summary>Which team an effect or projectile belongs to, and who spawned it.</summary>
public class TeamHolder : MonoBehaviour
{
    public Landfall.TABS.Team team;
    public GameObject spawner, target;
    public bool getRootTeamOnAwake;

    private void Awake()
    {
        if (!getRootTeamOnAwake) return;
        Landfall.TABS.Unit unit = GetComponentInParent<Landfall.TABS.Unit>();
        if (unit) { team = unit.Team; spawner = unit.gameObject; }
    }

    public static TeamHolder AddTeamHolder(GameObject target, Landfall.TABS.Unit unit, TeamHolder spawnerRootTeamHolder)
    {
        TeamHolder holder = target.GetComponent<TeamHolder>() ?? target.AddComponent<TeamHolder>();
        if (spawnerRootTeamHolder) { holder.team = spawnerRootTeamHolder.team; holder.spawner = spawnerRootTeamHolder.spawner; }
        else if (unit) { holder.team = unit.Team; holder.spawner = unit.gameObject; }
        holder.target = target;
        return holder;
    }

    public static TeamHolder AddTeamHolder(GameObject target, GameObject spawner)
    {
        TeamHolder holder = target.GetComponent<TeamHolder>() ?? target.AddComponent<TeamHolder>();
        TeamHolder source = spawner ? spawner.GetComponentInParent<TeamHolder>() : null;
        Landfall.TABS.Unit unit = spawner ? spawner.GetComponentInParent<Landfall.TABS.Unit>() : null;
        holder.team = source ? source.team : unit ? unit.Team : holder.team;
        holder.spawner = source && source.spawner ? source.spawner : spawner;
        holder.target = target;
        return holder;
    }
}

/// <summary>Anything that takes damage.</summary>
public abstract class Damagable : MonoBehaviour
{
    public abstract void TakeDamage(float damage, Vector3 direction, Landfall.TABS.Unit damager = null, DamageType damageType = DamageType.Default);
}

/// <summary>A unit's health: damage lowers it, and the unit dies at zero.</summary>
public class HealthHandler : Damagable
{
    public DataHandler data;

    private void Awake() { if (!data) data = GetComponentInParent<DataHandler>() ?? GetComponentInChildren<DataHandler>(true); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void TakeDamage(float damage, Vector3 direction, Landfall.TABS.Unit damager = null, DamageType damageType = DamageType.Default)
    {
        if (!data || data.Dead || data.immunityForSeconds > 0f) return;
        // Damage is applied as given. Neither DamageMultiplier nor UnitDontTakeDamageForSeconds is
        // read here, so in this stub those components change nothing, whereas in the game they
        // scale a body part's damage and block damage for a time. Only data.immunityForSeconds,
        // which UnitSpawner sets, stops a hit.
        data.health = Mathf.Min(data.maxHealth, data.health - damage);
        if (damager && damage > 0f) damager.DealDamage(damage);
        if (Mathf.Abs(damage) >= 1f) Debug.Log("Unit hit: " + UnitLabel(data.unit) + " took " + damage.ToString("0.#") + (damager ? " from " + UnitLabel(damager) : "") + ", health " + Mathf.Max(0f, data.health).ToString("0.#") + "/" + data.maxHealth.ToString("0.#"));
        if (data.health <= 0f) Die(damager);
    }

    internal static string UnitLabel(Landfall.TABS.Unit unit) => unit ? unit.name + " (" + unit.Team + ")" : "?";

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Die(Landfall.TABS.Unit damager = null)
    {
        if (!data || data.Dead) return;
        data.Dead = true;
        data.health = 0f;
        data.HoldBody(false);
        if (data.input) data.input.inputDirection = Vector3.zero;
        Debug.Log("Unit died: " + UnitLabel(data.unit) + (damager ? ", killed by " + UnitLabel(damager) : ""));
        if (data.unit)
        {
            data.unit.dead = true;
            data.unit.api?.SetActive(false);
            foreach (UnitSounds sounds in data.unit.GetComponentsInChildren<UnitSounds>(true)) sounds.PlayDeathSound(data.mainRig ? data.mainRig.position : transform.position);
        }
        data.muscleControl = 0f;
    }
}

/// <summary>A ridden unit: its seat and the rider's data.</summary>
public class Mount : MonoBehaviour
{
    public DataHandler OtherData;
    [SerializeField] private MountPos myMountPos;
    public bool IsMounted { get; private set; }
    private bool joined;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void EnterMount(DataHandler other, MountPos mountPos)
    {
        OtherData = other;
        myMountPos = mountPos;
        IsMounted = true;
        DataHandler own = GetComponentInChildren<DataHandler>(true);
        if (own && own.mainRig && mountPos) transform.position += mountPos.transform.position - own.mainRig.position;
        joined = false;
    }

    /// <summary>The rider's hip is jointed to the mount on the step after it mounts, as its ride pose reaches the seat.</summary>
    private void FixedUpdate()
    {
        if (joined || !IsMounted || !OtherData || !OtherData.mainRig) return;
        DataHandler own = GetComponentInChildren<DataHandler>(true);
        if (!own || !own.hip) return;
        joined = true;
        JointActions.AttachJoint(own.hip, OtherData.mainRig, 1000f, 10f, false, false, 0f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Fall()
    {
        IsMounted = false;
        foreach (Joint joint in GetComponentsInChildren<ConfigurableJoint>(true)) Destroy(joint);
    }
}

/// <summary>A seat on a mount.</summary>
public class MountPos : MonoBehaviour
{
    public enum MountType { On, In }
    public MountType mountType;
    public StaticAnimation mountAnimation;
}

public class Rider : MonoBehaviour { public Mount mount; }

public class RiderHolder : MonoBehaviour { public List<GameObject> riders = new List<GameObject>(); }

/// <summary>Pushes the body along the input direction (local to the input's facing), up to a terminal speed.</summary>
public class MovementHandler : MonoBehaviour
{
    public DataHandler data;
    public float multiplier = 1f, movementDrag = 5f, thrust = 20f;
    /// <summary>The thrust the body keeps from step to step, eased toward the input's.</summary>
    [SerializeField] private Vector3 force;

    private void Awake() { if (!data) data = GetComponentInParent<DataHandler>() ?? GetComponentInChildren<DataHandler>(true); }

    private void FixedUpdate() { if (data && !data.Dead && data.mainRig && !data.Mounted) Move(); }

    /// <summary>Eases the kept thrust toward the input and accelerates the main rig and the hip by it; reads the force field by value twice.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Move()
    {
        GeneralInput input = data.input;
        Vector3 direction = !input ? Vector3.zero : input.Direction ? input.Direction.rotation * input.inputDirection : input.inputDirection;
        direction.y = 0f;
        float speed = multiplier * (data.unit && data.unit.unitBlueprint ? data.unit.unitBlueprint.movementSpeedMuiltiplier : 1f) * data.muscleControl;
        force = Vector3.Lerp(force, direction * (thrust * speed), 10f * Time.fixedDeltaTime);
        Vector3 velocity = data.mainRig.velocity;
        Vector3 push = force - new Vector3(velocity.x, 0f, velocity.z) * movementDrag;
        data.mainRig.AddForce(push, ForceMode.Acceleration);
        Rigidbody hip = data.hip;
        if (hip && hip != data.mainRig) hip.AddForce(push, ForceMode.Acceleration);
    }
}

/// <summary>Keeps the body upright.</summary>
public class Balance : MonoBehaviour
{
    public DataHandler data;
    public float balanceForce = 10f, multiplier = 1f;
    /// <summary>
    /// This stub never applies a force; it only finds its DataHandler, unlike the game's Balance,
    /// which pushes the body toward standing every physics step. Here the body stays upright only
    /// because DataHandler.HoldBody freezes the main rig's X and Z rotation while the unit is
    /// alive.
    /// </summary>
    private void Awake() { if (!data) data = GetComponentInParent<DataHandler>(); }
}

public class StepHandler : MonoBehaviour { public DataHandler data; public float stepTime = 0.5f; }

public class AnimationHandler : MonoBehaviour { public int currentState; }

/// <summary>Turns the body toward the look direction.</summary>
public class RotationHandler : MonoBehaviour
{
    public DataHandler data;
    [SerializeField] private float rotationMultiplier = 1f;
    public float rotationForce = 10f;

    private void Awake() { if (!data) data = GetComponentInParent<DataHandler>(); }
    private void FixedUpdate() { if (data && !data.Dead && data.mainRig) BatchedFixedUpdate(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void BatchedFixedUpdate()
    {
        Vector3 look = data.lookDirectionIntent;
        look.y = 0f;
        if (look.sqrMagnitude < 0.0001f || !data.characterForwardObject) return;
        Vector3 forward = data.characterForwardObject.forward;
        forward.y = 0f;
        float turn = Vector3.SignedAngle(forward, look, Vector3.up) * Mathf.Deg2Rad * rotationForce * 0.5f * rotationMultiplier;
        data.mainRig.AddTorque(Vector3.up * (turn - data.mainRig.angularVelocity.y), ForceMode.VelocityChange);
    }
}

/// <summary>The unit's movement intent: direction and facing.</summary>
public class GeneralInput : MonoBehaviour
{
    public DataHandler data;
    public Vector3 inputDirection;
    public Transform Direction;
    public bool hasControl, AllowRotationChange = true, IsRemotelyControlled, shift;

    private void Awake()
    {
        if (!data) data = GetComponentInParent<DataHandler>();
        if (!Direction) (Direction = new GameObject("Direction").transform).SetParent(transform, false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetRotation(Quaternion rotation)
    {
        if (AllowRotationChange && Direction) Direction.rotation = rotation;
    }
}

/// <summary>Poses the body for riding and other fixed animations.</summary>
public class PoseHandler : MonoBehaviour { public StaticAnimation rideAnim; [SerializeField] private GameObject target; }

public class StaticAnimation : MonoBehaviour { public string animationName = ""; public bool animateHip, followPosition = true; }

/// <summary>Spawns a unit from a blueprint, optionally carrying the root unit's weapons.</summary>
public class UnitSpawner : MonoBehaviour
{
    public Landfall.TABS.UnitBlueprint unitBlueprint, rangedUnitBlueprint;
    public bool useRootWeapon, spawnWithRootScaleAndMass, switchIfRanged, addRemoveAfterSecons;
    public int amountToSpawn = 1;
    public float spawnDelay, unitInvincibleFor, time = 10f;
    [SerializeField] private Landfall.TABS.Unit rootUnit;
    [SerializeField] private bool isHumanoid = true;

    private void Awake() { if (!rootUnit) rootUnit = GetComponentInParent<Landfall.TABS.Unit>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public Landfall.TABS.Unit Spawn()
    {
        if (!rootUnit) rootUnit = GetComponentInParent<Landfall.TABS.Unit>();
        Landfall.TABS.UnitBlueprint blueprint = unitBlueprint;
        if (switchIfRanged && rangedUnitBlueprint && rootUnit && rootUnit.WeaponHandler && rootUnit.WeaponHandler.rightWeapon is RangeWeapon) blueprint = rangedUnitBlueprint;
        if (!blueprint) return null;
        TeamHolder holder = GetComponentInParent<TeamHolder>();
        Landfall.TABS.Team team = rootUnit ? rootUnit.Team : holder ? holder.team : Landfall.TABS.Team.Red;
        Landfall.TABS.Unit last = null;
        for (int i = 0; i < Mathf.Max(1, amountToSpawn); i++)
        {
            blueprint.Spawn(transform.position + Vector3.right * i, transform.rotation, team, out Landfall.TABS.Unit unit);
            if (!unit) continue;
            if (unit.data) unit.data.immunityForSeconds = unitInvincibleFor;
            if (addRemoveAfterSecons) unit.gameObject.AddComponent<KillAfterSeconds>().seconds = time;
            last = unit;
        }
        return last;
    }
}

/// <summary>Joins rigidbodies with configurable joints.</summary>
public class JointActions : MonoBehaviour
{
    /// <summary>
    /// In this stub the spring, damper, lockRotation and projection arguments are ignored, so the
    /// joint always has its position and rotation locked and the joined body is held rigidly to the
    /// other, whereas the game's JointActions uses these values to make a sprung joint.
    /// </summary>
    public static ConfigurableJoint AttachJoint(Rigidbody from, Rigidbody to, float spring, float damper, bool lockRotation, bool projection, float breakForce)
    {
        ConfigurableJoint joint = from.gameObject.AddComponent<ConfigurableJoint>();
        joint.connectedBody = to;
        Lock(joint, true);
        if (breakForce > 0f) joint.breakForce = breakForce;
        return joint;
    }

    /// <summary>Locks the joint's position (and its rotation when asked), so the joined body follows the other.</summary>
    private static void Lock(ConfigurableJoint joint, bool rotation)
    {
        joint.xMotion = joint.yMotion = joint.zMotion = ConfigurableJointMotion.Locked;
        if (rotation) joint.angularXMotion = joint.angularYMotion = joint.angularZMotion = ConfigurableJointMotion.Locked;
    }

    public static ConfigurableJoint AttachJoint(Rigidbody hand, Holdable holdable, Vector3 position, Quaternion rotation, bool lockRotation, float breakForce)
    {
        holdable.transform.SetPositionAndRotation(holdable.transform.position + hand.position - position, holdable.transform.rotation);
        ConfigurableJoint joint = holdable.gameObject.AddComponent<ConfigurableJoint>();
        joint.connectedBody = hand;
        Lock(joint, lockRotation);
        if (breakForce > 0f) joint.breakForce = breakForce;
        return joint;
    }
}

/// <summary>Drives body torques from animation curves.</summary>
public class AnimationTorque : MonoBehaviour
{
    [SerializeField] private DataHandler data;
    public AnimationTorqueInstance currentAnimation;

    private void Awake() { if (!data) data = GetComponentInParent<DataHandler>(); }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Animate(AnimationTorqueInstance currentAnimation)
    {
        if (currentAnimation == null || !data || !data.mainRig) return;
        data.mainRig.AddTorque(currentAnimation.torque * currentAnimation.multiplier * data.muscleControl, ForceMode.Acceleration);
    }
}

public class AnimationTorqueInstance { public Vector3 torque; public float multiplier = 1f; }

public class UnitColorHandler : MonoBehaviour { }

/// <summary>Paints the object's renderers with its team colour when it starts.</summary>
public class SetTeamColorOnStart : MonoBehaviour
{
    private void Start()
    {
        TeamHolder holder = GetComponentInParent<TeamHolder>();
        Landfall.TABS.Unit unit = GetComponentInParent<Landfall.TABS.Unit>();
        Landfall.TABS.Team team = holder ? holder.team : unit ? unit.Team : Landfall.TABS.Team.Red;
        foreach (Landfall.TABS.TeamColor color in GetComponentsInChildren<Landfall.TABS.TeamColor>(true)) color.UpdateTeamColors((int)team);
    }
}

/// <summary>Keeps the living body standing: the main rig is held at the body's height above the ground under it.</summary>
public class StandingHandler : MonoBehaviour
{
    public float spring = 100f, damping = 20f;
    private DataHandler data;

    private void Awake() => data = GetComponentInParent<DataHandler>() ?? GetComponentInChildren<DataHandler>(true);

    private void FixedUpdate()
    {
        if (!data || data.Dead || !data.mainRig || data.mainRig.isKinematic || data.Mounted || !Ground(data, out RaycastHit ground)) return;
        data.TouchGround(ground.point, ground.normal, data.mainRig);
        float lift = (data.baseHeight - ground.distance) * spring - data.mainRig.velocity.y * damping - Physics.gravity.y;
        data.mainRig.AddForce(Vector3.up * lift * data.muscleControl, ForceMode.Acceleration);
    }

    /// <summary>The nearest ground within reach below the main rig, not counting the unit's own body.</summary>
    internal static bool Ground(DataHandler data, out RaycastHit ground)
    {
        ground = default;
        if (!data.mainRig) return false;
        foreach (RaycastHit hit in Physics.RaycastAll(data.mainRig.position, Vector3.down, data.baseHeight + 0.5f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if (hit.collider.GetComponentInParent<DataHandler>() != data && (!ground.collider || hit.distance < ground.distance)) ground = hit;
        return ground.collider;
    }
}

/// <summary>Scales the damage a body part takes.</summary>
public class DamageMultiplier : MonoBehaviour { public float multiplier = 1f; }

/// <summary>Drops an object to the ground below it.</summary>
public class GoToGround : MonoBehaviour
{
    public bool goOnAwake = true;
    private void Start()
    {
        if (goOnAwake && Physics.Raycast(transform.position + Vector3.up, Vector3.down, out RaycastHit hit, 1000f)) transform.position = hit.point;
    }
}

/// <summary>Makes the unit immune to damage for a time.</summary>
public class UnitDontTakeDamageForSeconds : MonoBehaviour { public float seconds = 1f; }

public class EyeSpawner : MonoBehaviour { }

/// <summary>Animates a transform's scale, position or rotation from curves.</summary>
public class CodeAnimation : MonoBehaviour
{
    [SerializeField] private bool inited;
    [SerializeField] private Vector3 defaultScale = Vector3.one;
    /// <summary>
    /// Only the starting scale is recorded and no curve is ever played. PlayOut below sets the
    /// scale to zero in one step, where the game's CodeAnimation animates the object out over time.
    /// </summary>
    private void Start() { if (!inited) { defaultScale = transform.localScale; inited = true; } }

    /// <summary>Plays the closing animation: scales the object away.</summary>
    public void PlayOut() => transform.localScale = Vector3.zero;
}

/// <summary>Draws a line effect (circle or line) with a line renderer.</summary>
public class LineEffects : MonoBehaviour
{
    public enum LineType { Line, Circle }
    public LineType lineType;
    public float radius = 1f, inheritScaleFactor = 1f;
    public LineEffectInstance[] effects = Array.Empty<LineEffectInstance>();
    [SerializeField] private bool inited;
    [SerializeField] private float startWidth = 1f, scaleMultiplier = 1f;

    private void Start()
    {
        if (inited) return;
        LineRenderer line = GetComponent<LineRenderer>();
        if (line) startWidth = line.widthMultiplier;
        inited = true;
    }
}

[Serializable]
public class LineEffectInstance
{
    public enum CurveType { Curve, Function }
    public CurveType curveType;
    public float radius = 1f, mainCurveMultiplier = 1f;
}

/// <summary>The game's humanoid unit base, built in code: the unit's handlers on the root, a moving hip with the other body parts on it.</summary>
public static class UnitBodies
{
    /// <summary>Adds the body to a unit base root (which already carries its Unit): handlers, body parts with colliders, hands for holding.</summary>
    public static void Humanoid(GameObject root, Mesh mesh, Material skin)
    {
        T Add<T>() where T : Component => root.GetComponent<T>() ?? root.AddComponent<T>();
        DataHandler data = Add<DataHandler>();
        Add<HealthHandler>(); Add<GeneralInput>(); Add<WeaponHandler>(); Add<Landfall.TABS.AI.UnitAPI>();
        Add<MovementHandler>(); Add<RotationHandler>(); Add<StandingHandler>();
        HoldingHandler holding = Add<HoldingHandler>();
        Rigidbody Part(string name, Vector3 position, float radius, Transform parent)
        {
            var part = new GameObject(name);
            part.transform.SetParent(parent, false);
            part.transform.localPosition = position;
            part.AddComponent<SphereCollider>().radius = radius;
            if (mesh) part.AddComponent<MeshFilter>().sharedMesh = mesh;
            if (skin) part.AddComponent<MeshRenderer>().sharedMaterial = skin;
            return part.AddComponent<Rigidbody>();
        }
        Rigidbody hip = Part("Hip", new Vector3(0f, 1f, 0f), 0.25f, root.transform);
        hip.mass = 10f;
        Rigidbody torso = Part("Torso", new Vector3(0f, 0.55f, 0f), 0.25f, hip.transform);
        data.mainRig = data.hip = hip;
        data.torso = torso.transform;
        data.head = Part("Head", new Vector3(0f, 0.45f, 0f), 0.15f, torso.transform).transform;
        holding.leftHand = Part("Hand_Left", new Vector3(-0.35f, 0f, 0.1f), 0.08f, torso.transform);
        holding.rightHand = Part("Hand_Right", new Vector3(0.35f, 0f, 0.1f), 0.08f, torso.transform);
        data.leftHand = holding.leftHand.transform;
        data.rightHand = holding.rightHand.transform;
        data.legLeft = Part("Leg_Left", new Vector3(-0.15f, -0.5f, 0f), 0.12f, hip.transform).transform;
        data.legRight = Part("Leg_Right", new Vector3(0.15f, -0.5f, 0f), 0.12f, hip.transform).transform;
        data.characterForwardObject = torso.transform;
        data.baseHeight = 1f;
        data.allRigs = root.GetComponentsInChildren<Rigidbody>(true);
        // Riding: the pose that sits the body on a seat, following the seat's position.
        var ride = new GameObject("Ride");
        ride.transform.SetParent(root.transform, false);
        Add<PoseHandler>().rideAnim = ride.AddComponent<StaticAnimation>();
        data.HoldBody(true);
    }
}

/// <summary>
/// The sandbox's placement controls (the game's placement UI and brush input, plainly): a button per unit blueprint of
/// the content database (built-in and custom) selects the brush's unit, a left click on the ground places it for the side of the map it lands on (red west of
/// the centre line, blue east), and "StartBattle" starts the battle. Acts only in the plain sandbox mode.
/// </summary>
public class SandboxBattleInput : MonoBehaviour
{
    private Landfall.TABS.GameMode.BaseGameMode mode;

    private void Start()
    {
        mode = ServiceLocator.GetService<Landfall.TABS.GameMode.GameModeService>()?.CurrentGameMode;
        if (!mode || mode.GetType() != typeof(Landfall.TABS.GameMode.SandboxGameMode)) { enabled = false; return; }
        Camera camera = Camera.main;
        if (camera) { camera.transform.position = new Vector3(0f, 40f, -40f); camera.transform.LookAt(Vector3.zero); }
        Transform canvas = new GameObject("SandboxBattleUI", typeof(RectTransform)).AddComponent<Canvas>().transform;
        canvas.SetParent(transform, false);
        int row = 0;
        GameObject Button(string name)
        {
            var rect = new GameObject(name, typeof(RectTransform)).GetComponent<RectTransform>();
            rect.SetParent(canvas, false);
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.sizeDelta = new Vector2(160f, 30f);
            rect.anchoredPosition = new Vector2(90f, -20f - 35f * row++);
            return rect.gameObject;
        }
        Button("StartBattle").AddComponent<UnityEngine.UI.Button>().onClick.AddListener(() =>
        {
            Debug.Log("Battle started");
            ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>()?.EnterBattleState();
        });
        foreach (Landfall.TABS.UnitBlueprint blueprint in ContentDatabase.Instance().GetAllUnitBlueprints())
            if (blueprint && blueprint.Entity != null) Button(blueprint.Name).AddComponent<UnitButton>().UnitID = blueprint.Entity.GUID;
    }

    private void Update()
    {
        var state = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
        Landfall.TABS.UnitPlacement.UnitPlacementBrush brush = mode ? mode.Brush : null;
        if (!Input.GetMouseButtonDown(0) || !brush || !brush.UnitToSpawn || !state || state.GameState != Landfall.TABS.GameState.GameState.PlacementState || !Camera.main) return;
        RaycastHit ground = default;
        foreach (RaycastHit hit in Physics.RaycastAll(Camera.main.ScreenPointToRay(Input.mousePosition), 1000f, Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            if (!hit.collider.GetComponentInParent<Landfall.TABS.Unit>() && (!ground.collider || hit.distance < ground.distance)) ground = hit;
        if (!ground.collider) return;
        brush.Team = ground.point.x < 0f ? Landfall.TABS.Team.Red : Landfall.TABS.Team.Blue;
        Landfall.TABS.Unit unit = brush.Place(ground.point, Quaternion.LookRotation(brush.Team == Landfall.TABS.Team.Red ? Vector3.right : Vector3.left));
        if (unit) Debug.Log("Placed " + HealthHandler.UnitLabel(unit) + " at " + ground.point);
    }
}
