/*
 * Implements a lightning spell for an arena mode. ArenaLightningSystem creates bolts that fly from
 * the caster team's tower to a target point and advances each bolt's clock in FixedUpdate. On the
 * clock's impact step it damages and stuns enemy units inside the radius. Each stunned unit gets
 * an ArenaLightningStatus component that freezes horizontal rigidbody motion and holds a shared
 * lock until its timer runs out. Harmony prefixes skip queued ranged shots, spawner updates and
 * RangeWeapon.Attack while a unit is held. ArenaLightningUnits clones the Whirlpool spell unit
 * into a new blueprint, inserts it into the content database by reflection and adds it to the unit
 * editor's base list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Systems;
using Landfall.TABS.UnitEditor;
using Unity.Entities;
using UnityEngine;
using UnityEngine.SceneManagement;

/// <summary>
/// Owns every in-flight bolt for this object's scene. Its execution order is lower than
/// ArenaLightningStatus's, so in a given physics step the bolts apply their impacts before any
/// status component runs its FixedUpdate.
/// </summary>
[DefaultExecutionOrder(15500)]
internal sealed class ArenaLightningSystem : MonoBehaviour
{
    internal sealed class Bolt
    {
        internal Team Team;
        internal Vector3 Start, Point;
        internal float Size, Radius, Stun;
        internal ArenaLightningClock Clock;
        internal ArenaSpellAudio.Track Sound;
        internal ArenaLightningVisual Visual;
        /// <summary>
        /// Filled once in Create by TowerTops and handed to the visual with the bolt, so towers or
        /// buildings that appear or fall later do not change it.
        /// </summary>
        internal readonly List<Bounds> Towers = new List<Bounds>();
        internal bool Finished { get { return Clock.Finished; } }
    }

    readonly List<Bolt> bolts = new List<Bolt>();
    /// <summary>
    /// Scratch buffers reused by Apply; they are cleared on entry and again in its finally block,
    /// so nothing carries over between impacts.
    /// </summary>
    readonly List<Unit> impactTargets = new List<Unit>();
    readonly HashSet<Unit> hit = new HashSet<Unit>();
    internal ArenaSession Session;

    /// <summary>
    /// Builds the clock from the horizontal flight distance. For example, a start of (-21.74, 17,
    /// 0) and a point of (0, 0, 0) give a delta of (21.74, 0, 0), so the distance is 21.74 and the
    /// height difference is ignored.
    /// </summary>
    internal Bolt Create(UnitBlueprint bp, Team team, Vector3 point)
    {
        float delay = MelneRenLocal.RoyaleUnitSettings.For(bp).DeploymentDelay;
        ArenaLightningAssets.Ensure();
        Vector3 start = Origin(team);
        Vector3 delta = point - start; delta.y = 0f;
        float distance = delta.magnitude;
        float size = ArenaSpellPlacement.Size(bp);
        // Inside an editor simulation scope the deployment delay is dropped, so the flight starts
        // at once.
        if (ArenaSpellSimulation.Editor(gameObject.scene) != null) delay = 0f;
        Bolt bolt = new Bolt { Team = team, Start = start, Point = point, Size = size,
            Radius = ArenaCardStats.Radius(bp), Stun = ArenaCardStats.Get(bp, ArenaCardStat.Stun, 0.9f),
            Clock = new ArenaLightningClock(distance, bp.damageMultiplier, bp.movementSpeedMuiltiplier, delay,
                ArenaCardStats.Damage(bp), ArenaCardStats.Speed(bp)) };
        TowerTops(bolt.Towers);
        // If building the visual, building the sound or the first Draw throws, the visual is
        // disposed before the exception propagates.
        try
        {
            bolt.Visual = new ArenaLightningVisual(transform, bolt);
            bolt.Sound = Sound(bolt, bp);
            bolts.Add(bolt);
            bolt.Visual.Draw(0.0);
            return bolt;
        }
        catch { if (bolt.Visual != null) bolt.Visual.Dispose(); throw; }
    }

    /// <summary>
    /// Picks the launch point in this order: the editor origin lifted 2.5 units, then the first
    /// tower in Session.Towers order that belongs to the team and has an Index that is a multiple
    /// of 3 (0.9 above its body top), then a fixed side position where Red is on negative x.
    /// </summary>
    Vector3 Origin(Team team)
    {
        ArenaSpellSimulation.EditorScope editor = ArenaSpellSimulation.Editor(gameObject.scene);
        if (editor != null) return editor.Origin + Vector3.up * 2.5f;
        if (Session)
        {
            foreach (ArenaTower tower in Session.Towers)
                if (tower && tower.Unit && tower.Unit.Team == team && tower.Index % 3 == 0)
                    return new Vector3(tower.BodyBounds.center.x, tower.BodyBounds.max.y + 0.9f, tower.BodyBounds.center.z);
        }
        return new Vector3(team == Team.Red ? -21.741934f : 21.741934f, 17f, 0f);
    }

    /// <summary>
    /// Collects obstacle bounds for the visual. Each standing tower's visual bounds are grown to
    /// cover the enabled renderers of its defenders' actors, and active placeable buildings in this
    /// scene are added as well. Nothing is collected without a session or inside the editor.
    /// </summary>
    void TowerTops(List<Bounds> tops)
    {
        if (!Session || ArenaSpellSimulation.Editor(gameObject.scene) != null) return;
        foreach (ArenaTower tower in Session.Towers)
        {
            if (!tower || tower.Destroyed || !tower.Unit) continue;
            Bounds bounds = tower.VisualBounds;
            foreach (ArenaTowerDefender defender in tower.Defenders)
            {
                if (!defender || !defender.Actor) continue;
                foreach (Renderer renderer in defender.Actor.GetComponentsInChildren<Renderer>()) if (renderer.enabled) bounds.Encapsulate(renderer.bounds);
            }
            tops.Add(bounds);
        }
        foreach (ArenaPlaceableBuilding building in ArenaPlaceableBuilding.Active)
            if (building && building.Alive && building.gameObject.scene == gameObject.scene) tops.Add(building.BodyBounds);
    }

    /// <summary>
    /// Treats a unit as alive only when it is active in the hierarchy, its data is present and not
    /// dead, and it has a main rig.
    /// </summary>
    static bool Alive(Unit unit) { return unit && unit.gameObject.activeInHierarchy && unit.data && !unit.data.Dead && unit.data.mainRig; }

    /// <summary>
    /// Returns how many units took damage; units that are only stunned are not counted. The input
    /// is copied into impactTargets first, so the loop walks a fixed snapshot. The friendly-fire
    /// team is begun before the loop and always ended in finally.
    /// </summary>
    internal int Apply(Bolt bolt, IEnumerable<Unit> units)
    {
        if (units == null) return 0; int count = 0; hit.Clear(); impactTargets.Clear(); impactTargets.AddRange(units);
        Team? activeCasterTeam = ArenaFriendlyFire.BeginTeam(bolt.Team);
        try
        {
            foreach (Unit unit in impactTargets)
            {
                // Skips dead units, allies, units from other scenes, preview samples, tower
                // defenders, captives and spell bodies. Defenders can still be stunned through
                // their tower at the end of the loop.
                if (!Alive(unit) || unit.Team == bolt.Team || unit.gameObject.scene != gameObject.scene || ArenaPreviewNative.IsSample(unit)
                    || ArenaTowerDefender.Is(unit) || ArenaMummyCaptive.Is(unit)) continue;
                if (unit.GetComponent<ArenaSpellBody>()) continue;
                // HashSet.Add returns false for a unit already seen, so duplicates in the input
                // are hit only once.
                if (!hit.Add(unit)) continue;
                ArenaTower tower = unit.GetComponent<ArenaTower>();
                ArenaPlaceableBuilding building = unit.GetComponent<ArenaPlaceableBuilding>();
                // The range test uses the point of a tower's damage bounds or a building's body
                // bounds that lies closest to the bolt. A large structure is therefore hit when
                // its edge is within the radius, and only x and z are compared.
                Vector3 closest = tower ? tower.DamageBounds.ClosestPoint(bolt.Point)
                    : building ? building.BodyBounds.ClosestPoint(bolt.Point) : unit.data.mainRig.position;
                if (!ArenaLightningRules.Inside(closest.x - bolt.Point.x, closest.z - bolt.Point.z, bolt.Radius)) continue;
                if (bolt.Clock.Damage > 0f && unit.data.healthHandler)
                {
                    unit.data.healthHandler.TakeDamage(ArenaSpellDamage.ForTarget(bolt.Clock.Damage, ArenaSpellStructure.CrownTower(unit)), Vector3.zero, null, default(DamageType));
                    count++;
                }
                // A unit killed by the damage is not stunned.
                if (!Alive(unit)) continue;
                ArenaLightningStatus.Apply(unit, tower, building, bolt.Stun);
                // Stunning a tower also stuns each living defender on it, with no tower or
                // building passed to the status.
                if (tower) foreach (ArenaTowerDefender defender in tower.Defenders)
                    if (defender && Alive(defender.Actor)) ArenaLightningStatus.Apply(defender.Actor, null, null, bolt.Stun);
            }
        }
        finally { ArenaFriendlyFire.End(activeCasterTeam); hit.Clear(); impactTargets.Clear(); }
        return count;
    }

    /// <summary>
    /// While the simulation is paused, audio is only advanced to the clock's current elapsed time
    /// with the false flag, and the clocks do not move.
    /// </summary>
    void FixedUpdate()
    {
        if (bolts.Count == 0) return;
        if (!ArenaSpellSimulation.Playing(gameObject.scene))
        {
            foreach (Bolt bolt in bolts) ArenaSpellAudio.Advance(bolt.Sound, bolt.Clock.Elapsed, false);
            return;
        }
        float step = Time.fixedDeltaTime; if (step <= 0f) return;
        // Walks the list backwards because Remove can delete the current bolt.
        for (int index = bolts.Count - 1; index >= 0; index--)
        {
            Bolt bolt = bolts[index]; bolt.Clock.Advance(step); ArenaSpellAudio.Advance(bolt.Sound, bolt.Clock.Elapsed, true);
            if (bolt.Clock.HitThisStep)
                Apply(bolt, World.Active?.GetExistingManager<TeamSystem>()?.GetAllUnits());
            if (bolt.Finished) Remove(bolt);
        }
    }

    void LateUpdate()
    {
        if (!ArenaSpellSimulation.Active(gameObject.scene)) return;
        // Interpolation offset since the last physics step, clamped to one step. With a fixed step
        // of 0.02 and Time.time 0.013 past fixedTime, alpha is 0.013. It is 0 while paused.
        float alpha = ArenaSpellSimulation.Playing(gameObject.scene)
            ? Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime) : 0f;
        foreach (Bolt bolt in bolts) bolt.Visual.Draw(bolt.Clock.VisualTime(alpha));
    }

    /// <summary>
    /// Schedules the audio on the bolt clock. The launch plays at Delay from the start point, the
    /// flight loop runs from Delay+0.1 to Impact, and the impact plays at Impact. The electrocute
    /// effect lasts the stun duration from Impact+0.05, and the aftermath plays at Impact+0.2.
    /// </summary>
    static ArenaSpellAudio.Track Sound(Bolt bolt, UnitBlueprint card)
    {
        ArenaLightningClock clock = bolt.Clock;
        return ArenaSpellAudio.Begin(bolt.Point, card).OneShot("lightning_launch", clock.Delay).From(bolt.Start)
            .Loop("lightning_flight_loop", clock.Delay + 0.1, clock.Impact).OneShot("lightning_impact", clock.Impact)
            .Timed("lightning_electrocute", bolt.Stun, ArenaSpellSynth.Electrocute, clock.Impact + 0.05).OneShot("lightning_aftermath", clock.Impact + 0.2);
    }

    internal void Remove(Bolt bolt)
    {
        if (bolt.Visual != null) bolt.Visual.Dispose();
        ArenaSpellAudio.End(bolt.Sound);
        bolts.Remove(bolt);
    }
    /// <summary>
    /// Removes bolts from the back, then also clears every lightning status in this scene.
    /// </summary>
    internal void Clear() { for (int i = bolts.Count - 1; i >= 0; i--) Remove(bolts[i]); ArenaLightningStatus.Clear(gameObject.scene); }
    void OnDestroy() { Clear(); }
}

/// <summary>
/// One status component per unit. A second stun resets its timer instead of stacking. The static
/// active set spans all scenes, so Any gives the Harmony prefixes a cheap early exit.
/// </summary>
[DefaultExecutionOrder(16500)]
internal sealed class ArenaLightningStatus : MonoBehaviour
{
    static readonly HashSet<ArenaLightningStatus> active = new HashSet<ArenaLightningStatus>();
    /// <summary>
    /// ownedConstraints records only the freeze bits this component added to each body, so Release
    /// removes those bits and leaves constraints set by other code in place.
    /// </summary>
    Unit unit; Rigidbody[] bodies; RigidbodyConstraints[] ownedConstraints; ArenaBoulderStatus lockState;
    ArenaLightningReceiver visual; float remaining, age, lastFixed, duration; bool holding;
    internal static bool Any { get { return active.Count > 0; } }
    /// <summary>
    /// Blocks only while the status is holding the lock and the unit's scene has an active
    /// simulation.
    /// </summary>
    internal static bool Blocks(Unit unit) { return unit && ArenaSpellSimulation.Active(unit.gameObject.scene) && unit.GetComponent<ArenaLightningStatus>()?.holding == true; }

    /// <summary>
    /// Zero or negative durations are ignored. On first use it gathers the unit's rigidbodies,
    /// including inactive ones, but drops those whose nearest parent Unit is some other unit.
    /// </summary>
    internal static void Apply(Unit unit, ArenaTower tower, ArenaPlaceableBuilding building, float seconds = 0.9f)
    {
        if (seconds <= 0f) return;
        ArenaLightningStatus status = unit.GetComponent<ArenaLightningStatus>();
        if (!status)
        {
            status = unit.gameObject.AddComponent<ArenaLightningStatus>(); status.unit = unit;
            List<Rigidbody> owned = new List<Rigidbody>();
            foreach (Rigidbody body in unit.GetComponentsInChildren<Rigidbody>(true)) if (body.GetComponentInParent<Unit>() == unit) owned.Add(body);
            status.bodies = owned.ToArray();
            status.ownedConstraints = new RigidbodyConstraints[status.bodies.Length];
            status.lockState = ArenaBoulderStatus.Get(unit, status.bodies);
            status.visual = new ArenaLightningReceiver(unit, tower, building, status.bodies);
            active.Add(status);
        }
        ArenaSightRange.Release(unit);
        // Setting lastFixed to the current fixed time makes this step's FixedUpdate return early,
        // so the stun is not aged in the same step it was applied.
        status.duration = seconds; status.remaining = seconds; status.age = 0f; status.lastFixed = Time.fixedTime;
        // The shared lock is held once per stun period, however many times Apply runs before
        // Release.
        if (!status.holding) { status.lockState.Hold(status); status.holding = true; }
        status.StopMotion();
    }

    /// <summary>
    /// Clears steering input, freezes x/z position and zeroes horizontal velocity on non-kinematic
    /// bodies. Vertical motion is left alone.
    /// </summary>
    void StopMotion()
    {
        if (unit.Input) unit.Input.inputDirection = Vector3.zero;
        for (int index=0;index<bodies.Length;index++)
        {
            Rigidbody body = bodies[index]; if (!body) continue;
            RigidbodyConstraints own = RigidbodyConstraints.FreezePositionX | RigidbodyConstraints.FreezePositionZ;
            // If a body already had FreezePositionX, own & ~constraints leaves only
            // FreezePositionZ, so Release later clears Z but keeps X.
            ownedConstraints[index] |= own & ~body.constraints;
            body.constraints |= own;
            if (!body.isKinematic) { Vector3 velocity = body.velocity; velocity.x = 0f; velocity.z = 0f; body.velocity = velocity; }
        }
    }

    void FixedUpdate()
    {
        ArenaSession session = ArenaSession.Current;
        // The component removes itself when its unit is gone or dead, or when the scene's
        // simulation is no longer active. While paused, the timer stands still.
        if (!unit || !unit.data || unit.data.Dead || !ArenaSpellSimulation.Active(gameObject.scene)) { Destroy(this); return; }
        if (!ArenaSpellSimulation.Playing(gameObject.scene)) return;
        if (lastFixed == Time.fixedTime) return;
        lastFixed = Time.fixedTime; float step=Time.fixedDeltaTime; if (step <= 0f) return;
        // The 1e-06 tolerance covers float error. Fifty steps of 0.018 may sum to just under 0.9,
        // and without it the stun would last one extra step.
        age += step; remaining = age + 1e-06f >= duration ? 0f : duration - age;
        if (remaining > 0f) { StopMotion(); return; }
        Release(); Destroy(this);
    }

    /// <summary>
    /// The first argument rises from 0 to 0.9 over the stun. The second stays at 1 until fewer than
    /// 0.14 seconds remain, then falls to 0.
    /// </summary>
    void LateUpdate() { if (visual != null) visual.Draw((age * 0.9f) / Mathf.Max(0.001f, duration), Mathf.Clamp01(remaining / 0.14f)); }
    void Release()
    {
        // The holding flag makes Release idempotent, so calls from FixedUpdate, Clear and
        // OnDestroy restore constraints only once.
        if (!holding) return;
        holding = false;
        for (int index=0;index<bodies.Length;index++) if (bodies[index]) { bodies[index].constraints &= ~ownedConstraints[index]; ownedConstraints[index] = 0; }
        if (lockState) lockState.Release(this, false, 1.2f);
    }
    /// <summary>
    /// Destroying the component from anywhere still releases the lock and constraints, disposes the
    /// visual and leaves the active set.
    /// </summary>
    void OnDestroy() { Release(); if (visual != null) { visual.Dispose(); visual = null; } active.Remove(this); }
    internal static void Clear(Scene scene)
    {
        // Matches are copied out first because the loop body removes entries from active. The
        // OnDestroy that follows later finds holding already false and repeats the removal
        // harmlessly.
        List<ArenaLightningStatus> clear = new List<ArenaLightningStatus>();
        foreach (ArenaLightningStatus status in active) if (status && status.gameObject.scene == scene) clear.Add(status);
        foreach (ArenaLightningStatus status in clear)
        {
            status.remaining = 0f; status.Release(); active.Remove(status); Destroy(status);
        }
    }
}

/// <summary>
/// Patches MoveNext of RangeWeapon's nested DelayShoot iterator, found by name prefix. The owner
/// field reads the RangeWeapon that the iterator belongs to.
/// </summary>
[HarmonyPatch]
internal static class ArenaLightningQueuedShotPatch
{
    static FieldInfo owner;
    static MethodBase TargetMethod()
    {
        foreach (Type type in typeof(RangeWeapon).GetNestedTypes(BindingFlags.Public | BindingFlags.NonPublic))
            if (type.Name.StartsWith("<DelayShoot>", StringComparison.Ordinal))
            { owner = AccessTools.Field(type, "<>4__this"); return AccessTools.Method(type, "MoveNext"); }
        // Throwing makes Harmony fail this patch when the nested type is absent.
        throw new MissingMethodException("Native ranged release coroutine is unavailable.");
    }
    /// <summary>
    /// For a held unit, the original MoveNext is skipped and true is returned, so the coroutine
    /// stays alive without advancing. The queued shot waits out the stun instead of being dropped.
    /// </summary>
    static bool Prefix(object __instance, ref bool __result)
    {
        if (!ArenaLightningStatus.Any) return true;
        RangeWeapon weapon = owner.GetValue(__instance) as RangeWeapon;
        if (!weapon || !ArenaLightningStatus.Blocks(weapon.connectedData?.unit)) return true;
        __result = true; return false;
    }
}

/// <summary>
/// Prepare returns false when the spawner type or its Update cannot be found, so Harmony skips this
/// patch instead of failing.
/// </summary>
[HarmonyPatch]
internal static class ArenaLightningSpawnerPatch
{
    static MethodBase Find() { return AccessTools.Method(ArenaBetterTracing.Type("SpawnerAbilityBehaviour"), "Update"); }
    static bool Prepare() { return Find() != null; }
    static MethodBase TargetMethod() { return Find(); }
    static bool Prefix(Component __instance) { return !ArenaLightningStatus.Any || !ArenaLightningStatus.Blocks(__instance.GetComponentInParent<Unit>()); }
}

// Generic direct RangeWeapon.Attack callers also pass through this shared lock.
[HarmonyPatch(typeof(RangeWeapon), nameof(RangeWeapon.Attack))]
internal static class ArenaLightningRangeAttackPatch
{
    static bool Prefix(RangeWeapon __instance) { return !ArenaLightningStatus.Any || !ArenaLightningStatus.Blocks(__instance.connectedData?.unit); }
}

/// <summary>
/// The registering and failed flags block re-entry and stop any retry after a failed registration.
/// Blueprint stays null until registration completes.
/// </summary>
internal static class ArenaLightningUnits
{
    internal static readonly DatabaseID BaseId = new DatabaseID(1739210401, 123);
    internal static readonly DatabaseID TemplateId = new DatabaseID(1739210401, 124);
    internal static readonly DatabaseID SavedId = new DatabaseID(-2, 1739210510);
    internal static UnitBlueprint Blueprint;
    static bool registering, failed;
    /// <summary>
    /// Identifies the spell by the spell-body kind on the blueprint's base object, so any blueprint
    /// sharing that base counts.
    /// </summary>
    internal static bool Is(UnitBlueprint blueprint)
    {
        GameObject baseObject = blueprint ? blueprint.UnitBase : null;
        return baseObject && baseObject.GetComponent<ArenaSpellBody>()?.Kind == ArenaSpellKind.Lightning;
    }

    internal static void Ensure(ContentDatabase database)
    {
        // Does nothing until the Whirlpool blueprint and the Landfall content database are
        // available.
        if (Blueprint || registering || failed || !ArenaSpellUnits.Whirlpool || database?.LandfallContentDatabase == null) return;
        registering = true;
        GameObject container = null;
        try
        {
            ArenaLightningAssets.Ensure();
            LandfallContentDatabase content = database.LandfallContentDatabase;
            var bases = (Dictionary<DatabaseID, GameObject>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBases").GetValue(content);
            var blueprints = (Dictionary<DatabaseID, UnitBlueprint>)AccessTools.Field(typeof(LandfallContentDatabase), "m_unitBlueprints").GetValue(content);
            var assets = (Dictionary<DatabaseID, UnityEngine.Object>)AccessTools.Field(typeof(AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
            // An ID already in use raises an error. The catch below then sets failed, so this
            // content is never registered in that session.
            if (bases.ContainsKey(BaseId) || blueprints.ContainsKey(TemplateId) || assets.ContainsKey(BaseId) || assets.ContainsKey(TemplateId))
                throw new InvalidOperationException("Lightning Ball content identity is occupied; existing content was preserved.");
            // The inactive container kept across scene loads holds the cloned prefab, so the clone
            // stays disabled and survives scene changes.
            container = new GameObject("Arena Lightning Ball prefab storage"); container.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(container);
            UnitBlueprint source = ArenaSpellUnits.Whirlpool;
            GameObject baseObject = UnityEngine.Object.Instantiate(source.UnitBase, container.transform, false); baseObject.name = "Lightning Ball (spell)";
            Unit unit = baseObject.GetComponent<Unit>(); ArenaSpellBody body = baseObject.GetComponent<ArenaSpellBody>();
            // Drops the cloned Whirlpool visual; a lightning static model replaces it below.
            if (body.Visual) { body.Visual.SetActive(false); UnityEngine.Object.Destroy(body.Visual); }
            body.Kind = ArenaSpellKind.Lightning;
            DatabaseEntity entity = unit.Entity.ShallowCopy(); entity.GUID = BaseId; entity.Name = baseObject.name; entity.SetSpriteIcon(ArenaLightningAssets.Icon);
            AccessTools.Field(typeof(Unit), "m_entity").SetValue(unit, entity);
            body.Visual = ArenaLightningAssets.StaticModel(baseObject.transform);
            // The placement square is held as an object so reflection sets its size and offset on
            // that instance, which is then written back to the unit.
            object placement = unit.PlacementSquare;
            AccessTools.Field(typeof(PlacementSquare), "m_size").SetValue(placement, new Vector3(2.4f, 2.4f, 2.4f));
            AccessTools.Field(typeof(PlacementSquare), "m_offset").SetValue(placement, new Vector3(0f, 1.1f, 0f));
            AccessTools.Field(typeof(Unit), "m_placementSquare").SetValue(unit, placement);
            AccessTools.Field(typeof(Unit), "m_placementMesh").SetValue(unit, ArenaLightningAssets.Core);
            UnitBlueprint blueprint = UnityEngine.Object.Instantiate(source); blueprint.name = "Lightning Ball";
            DatabaseEntity blueprintEntity = source.Entity.ShallowCopy(); blueprintEntity.GUID = TemplateId; blueprintEntity.Name = blueprint.name; blueprintEntity.SetSpriteIcon(ArenaLightningAssets.Icon);
            AccessTools.Field(typeof(UnitBlueprint), "m_entity").SetValue(blueprint, blueprintEntity); blueprint.UnitBase = baseObject;
            // These values disable the ordinary unit stats; the clock and card stats decide the
            // spell's behaviour.
            blueprint.health = 1f;
            blueprint.damageMultiplier = 1f; blueprint.attackSpeedMultiplier = 1f; blueprint.movementSpeedMuiltiplier = 1f;
            blueprint.customCost = 500; blueprint.useCustomCost = true;
            blueprint.UnitDescription = "MelneRen spell. Travels from your king tower to any point inside the arena. 300 area damage at 1x Damage, 75 to crown towers; stuns movement and attacks for 0.9 seconds, including rooftop defenders. Size changes orb and radius. Movement Speed changes flight speed. Saved cost and local crown deployment delay apply. Health, weapons and Attack Speed are unused. No HP bar.";
            unit.unitBlueprint = blueprint; ArenaBuildingUnits.Silence(blueprint);
            ArenaPlaceableBuilding.Freeze(baseObject);
            // The base and blueprint go into the unit, blueprint and non-streamable asset
            // dictionaries. Blueprint is set only after all four adds succeed.
            bases.Add(BaseId, baseObject); blueprints.Add(TemplateId, blueprint); assets.Add(BaseId, baseObject); assets.Add(TemplateId, blueprint);
            Blueprint = blueprint;
            MelneRen.Instance.LogBuilding("Registered Lightning Ball: editable 300-damage, 5-gold spell; 0.9-second electrocution, distance-based flight.", false);
        }
        catch (Exception error) { failed = true; if (container) UnityEngine.Object.Destroy(container); MelneRen.Instance.LogBuilding("Lightning Ball registration failed: " + error, true); }
        finally { registering = false; }
    }

    /// <summary>
    /// Registers the content if needed, then appends one editor base entry unless a wrapper already
    /// uses the same UnitBase. The new entry copies the restriction of the first existing entry.
    /// </summary>
    internal static void RegisterEditor(UnitEditorManager editor)
    {
        Ensure(ContentDatabase.Instance());
        if (!Blueprint || editor.UnitBases == null || editor.UnitBases.Length == 0) return;
        if (editor.UnitBases.Any(delegate(UnitEditorManager.UnitBaseWrapper wrapper) { return wrapper.UnitBaseBlueprint && wrapper.UnitBaseBlueprint.UnitBase == Blueprint.UnitBase; })) return;
        editor.UnitBases = editor.UnitBases.Concat(new[] { new UnitEditorManager.UnitBaseWrapper {
            UnitBaseBlueprint = Blueprint, BaseDisplayName = "Lightning Ball (spell)",
            BaseIcon = ArenaLightningAssets.Icon, UnitBaseRestriction = editor.UnitBases[0].UnitBaseRestriction } }).ToArray();
    }
}
