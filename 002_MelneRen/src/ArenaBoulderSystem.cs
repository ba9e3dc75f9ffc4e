/*
 * Simulates rolling boulder spells and registers the boulder as a placeable unit. Create builds a
 * Roll with its clock, visual and looping sound; FixedUpdate then advances each roll, sweeps the
 * boulder's path for enemy hits, drags captured troops along, and releases them when the roll
 * ends. A cached table of live targets, grouped by the root unit returned by
 * ArenaMountedBody.Root, is shared by hit testing, capture and drag. It is rebuilt every 0.1 s of
 * fixed time, and on the first step after a Create. LateUpdate draws each boulder interpolated
 * between physics steps. ArenaBoulderUnits clones an existing spell unit base and blueprint into
 * new content-database entries so the boulder can be placed and edited like a unit.
 */
using UnityEngine;
using System.Collections.Generic;
using Unity.Entities;
using Landfall.TABS;
using Landfall.TABS.AI.Systems;

[UnityEngine.DefaultExecutionOrder(15500)]
internal sealed class ArenaBoulderSystem : MonoBehaviour
{
    /// <summary>
    /// Cached per-unit data. Bodies holds only rigidbodies whose nearest Unit parent is this unit,
    /// so bodies of nested units are left out. Positions is a scratch array of the same length,
    /// used by the kinematic branch of Drag. Stationary targets can be damaged but are never
    /// captured, slowed or dragged.
    /// </summary>
    private sealed class Target
    {
        internal Unit Unit, Root;
        internal Rigidbody[] Bodies;
        internal Vector3[] Positions;
        internal ArenaTower Tower;
        internal ArenaPlaceableBuilding Building;
        internal bool Stationary;
    }
    /// <summary>
    /// All targets that share one root unit. Heavy is true when any member's mass multiplier passes
    /// ArenaBoulderRules.Heavy; a heavy family is slowed and half-stunned instead of being carried.
    /// </summary>
    private sealed class Family
    {
        internal readonly List<Target> Members = new List<Target>();
        internal bool Heavy;
    }
    /// <summary>
    /// State of one cast. Hit makes damage land once per unit per roll, HeavyHit makes a heavy
    /// family's slow apply once per root, and Captured maps each carried root to the statuses this
    /// roll holds.
    /// </summary>
    internal sealed class Roll
    {
        internal Team Team;
        internal Vector3 Start, Heading;
        internal int Direction;
        internal float Size, Radius, Stun, SlowPercent, SlowDuration;
        internal ArenaBoulderClock Clock;
        internal ArenaBoulderVisual Visual;
        internal ArenaSpellAudio.Track Sound;
        internal readonly HashSet<Unit> Hit = new HashSet<Unit>();
        internal readonly HashSet<Unit> HeavyHit = new HashSet<Unit>();
        internal readonly Dictionary<Unit, List<ArenaBoulderStatus>> Captured = new Dictionary<Unit, List<ArenaBoulderStatus>>();
        internal bool Released;
        internal bool Finished { get { return Clock.Finished; } }
        /// <summary>
        /// For a non-preview roll Heading is (Direction, 0, 0), so for Red Point(5) lies 5 units
        /// further along +x than Start.
        /// </summary>
        internal Vector3 Point(float distance) { return Start + Heading * distance; }
    }
    internal ArenaSession Session;
    private readonly List<Roll> rolls = new List<Roll>();
    private readonly Dictionary<Unit, Target> targets = new Dictionary<Unit, Target>();
    private readonly Dictionary<Unit, Family> groups = new Dictionary<Unit, Family>();
    private readonly HashSet<Unit> seen = new HashSet<Unit>();
    private readonly List<Unit> removed = new List<Unit>();
    /// <summary>
    /// Countdown in seconds to the next RefreshTargets. Create sets it to zero to force a rebuild
    /// on the next fixed step.
    /// </summary>
    private float refresh;

    /// <summary>
    /// Every later read of data or mainRig is guarded by this check, which also fails for destroyed
    /// Unity objects.
    /// </summary>
    private static bool Alive(Unit unit)
    {
        return (bool)unit && unit.gameObject.activeInHierarchy &&
            (bool)unit.data && !unit.data.Dead && (bool)unit.data.mainRig;
    }
    internal Roll Create(UnitBlueprint bp, Team team, Vector3 point)
    {
        // Red rolls toward +x and every other team toward -x.
        ArenaBoulderAssets.Ensure(); float size = ArenaSpellPlacement.Size(bp);
        int direction = team == Team.Red ? 1 : -1;
        ArenaSpellSimulation.EditorScope preview = ArenaSpellSimulation.Editor(gameObject.scene);
        float distance = ArenaCardStats.Range(bp, Session ? Session.BoulderDistance(team) : ArenaSpellSimulation.BoulderRange);
        // Outside the editor preview, the travel distance is clipped from the start x and
        // direction; a preview roll keeps the full range.
        float span = preview == null ? ArenaBoulderRules.ClippedDistance(distance, point.x, direction, 24.741934f) : distance;
        float speed = ArenaCardStats.Speed(bp);
        float delay = 1.1f;
        delay = MelneRenLocal.RoyaleUnitSettings.For(bp).DeploymentDelay;
        // A preview roll starts moving at once instead of waiting for the deployment delay.
        if (preview != null) delay = 0f;
        Roll roll = new Roll {
            Team = team, Start = point,
            Direction = direction,
            Heading = preview != null ? preview.Heading :
                new Vector3(direction, 0f, 0f),
            Size = size, Radius = ArenaCardStats.Radius(bp),
            Stun = ArenaCardStats.Get(bp, ArenaCardStat.Stun, 1.2f),
            SlowPercent = ArenaCardStats.Get(bp, ArenaCardStat.SlowPercent, 10f),
            SlowDuration = ArenaCardStats.Get(bp, ArenaCardStat.SlowDuration, 3f),
            Clock = new ArenaBoulderClock(span, speed, ArenaCardStats.Damage(bp), delay)
        };
        roll.Visual = new ArenaBoulderVisual(transform, point, direction, size);
        if (preview != null)
            roll.Visual.Root.transform.rotation =
                Quaternion.LookRotation(roll.Heading);
        // The loop follows the boulder's current point and plays from the clock's delay until 0.15
        // past its end.
        roll.Sound = ArenaSpellAudio.Begin(point, bp)
            .Following(() => roll.Point(roll.Clock.Travel))
            .Loop("boulder_roll_loop", roll.Clock.Delay, roll.Clock.End + 0.15);
        rolls.Add(roll); refresh = 0f; return roll;
    }

    /// <summary>
    /// Rebuilds the target table from the TeamSystem's units and then regroups targets by root. If
    /// no active world or TeamSystem exists, every cached target is dropped.
    /// </summary>
    private void RefreshTargets()
    {
        seen.Clear(); removed.Clear();
        TeamSystem teams = World.Active?.GetExistingManager<TeamSystem>();
        List<Unit> units = teams != null ? teams.GetAllUnits() : null;
        if (units != null)
            foreach (Unit unit in units)
            {
                // Tower defenders, mummy captives, preview samples and units in other scenes are
                // never targets.
                if (!Alive(unit) || unit.gameObject.scene != gameObject.scene || ArenaTowerDefender.Is(unit) || ArenaMummyCaptive.Is(unit) || ArenaPreviewNative.IsSample(unit)) continue;
                ArenaSpellBody marker = unit.GetComponent<ArenaSpellBody>();
                // Units that carry a spell body, including boulders themselves, are skipped.
                if (marker) continue;
                seen.Add(unit);
                Target target;
                // Bodies and component lookups are cached once for the life of the entry, while
                // Root is read again on every refresh because mounting can change.
                if (!targets.TryGetValue(unit, out target))
                {
                    List<Rigidbody> own = new List<Rigidbody>();
                    foreach (Rigidbody body in unit.GetComponentsInChildren<Rigidbody>(true)) if (body.GetComponentInParent<Unit>() == unit) own.Add(body);
                    target = new Target { Unit = unit, Bodies = own.ToArray(), Positions = new Vector3[own.Count], Tower = unit.GetComponent<ArenaTower>(), Building = unit.GetComponent<ArenaPlaceableBuilding>() };
                    target.Stationary = target.Tower || target.Building;
                    target.Stationary = target.Stationary || MelneRenLocal.BuildingKinds.Stationary(unit);
                    targets.Add(unit, target);
                }
                target.Root = ArenaMountedBody.Root(unit);
            }
        // Stale keys are collected first and removed afterwards, because a Dictionary cannot be
        // changed while it is enumerated.
        foreach (KeyValuePair<Unit, Target> pair in targets) if (!seen.Contains(pair.Key)) removed.Add(pair.Key);
        foreach (Unit unit in removed) targets.Remove(unit);
        // Family objects are reused across refreshes. Their members are cleared here, and families
        // left empty are dropped at the end.
        foreach (Family group in groups.Values) { group.Members.Clear(); group.Heavy = false; }
        foreach (Target target in targets.Values)
        {
            // A target without a live root joins no family, so it can still be damaged but is
            // never captured or dragged.
            if (!target.Root) continue;
            Family group;
            if (!groups.TryGetValue(target.Root, out group))
            {
                group = new Family();
                groups.Add(target.Root, group);
            }
            group.Members.Add(target);
            group.Heavy = group.Heavy || (bool)target.Unit.unitBlueprint &&
                ArenaBoulderRules.Heavy(target.Unit.unitBlueprint.massMultiplier);
        }
        removed.Clear();
        foreach (KeyValuePair<Unit, Family> pair in groups)
            if (pair.Value.Members.Count == 0) removed.Add(pair.Key);
        foreach (Unit unit in removed) groups.Remove(unit);
    }
    /// <summary>
    /// An unknown root counts as not heavy.
    /// </summary>
    private bool Heavy(Unit root)
    {
        Family group;
        return groups.TryGetValue(root, out group) && group.Heavy;
    }

    /// <summary>
    /// Starts holding and slowing every movable, live member of the root's family. The Captured
    /// entry is created before the family lookup, so the root is listed even when the lookup fails.
    /// </summary>
    private void Capture(Roll roll, Unit root)
    {
        List<ArenaBoulderStatus> list;
        if (!roll.Captured.TryGetValue(root, out list))
        {
            list = new List<ArenaBoulderStatus>();
            roll.Captured.Add(root, list);
        }
        Family group;
        if (!groups.TryGetValue(root, out group)) return;
        foreach (Target target in group.Members)
        {
            if (target.Root != root || !Alive(target.Unit) || target.Stationary) continue;
            ArenaBoulderStatus status = ArenaBoulderStatus.Get(target.Unit, target.Bodies);
            // ArenaBoulderStatus.Get is assumed to return one status per unit; the Contains check
            // then keeps Hold and Slow to once per unit per roll.
            if (!list.Contains(status))
            {
                status.Hold(roll);
                status.Slow(roll.SlowPercent / 100f, roll.SlowDuration);
                list.Add(status);
            }
        }
    }

    /// <summary>
    /// Swept hit test on the path covered in this step. Each target's point is projected onto the
    /// segment, and only the horizontal distance is compared. Example: previous (0,0,0), current
    /// (2,0,0), target (1.5,0,0.5) gives fraction 3/4 = 0.75, swept point (1.5,0,0), dx 0, dz 0.5,
    /// so the target is hit when 0.5 is within HitRadius.
    /// </summary>
    private void Hit(Roll roll)
    {
        Vector3 previous = roll.Point(roll.Clock.PreviousTravel);
        Vector3 current = roll.Point(roll.Clock.Travel);
        Vector3 segmentMiddle = (previous + current) * 0.5f;
        // Friendly-fire handling is scoped to the roll's team and ended in finally, even if damage
        // throws.
        Team? ownerTeam = ArenaFriendlyFire.BeginTeam(roll.Team);
        try
        {
        foreach (Target target in targets.Values)
        {
            Unit unit = target.Unit;
            if (!Alive(unit) || unit.Team == roll.Team || roll.Hit.Contains(unit)) continue;
            // Towers and buildings are measured from the point on their bounds closest to the
            // segment middle, so a large body is hit when its edge is near. Other units are
            // measured from their main rig.
            Vector3 hitboxPoint = target.Tower ? target.Tower.DamageBounds.ClosestPoint(segmentMiddle) : target.Building ? target.Building.BodyBounds.ClosestPoint(segmentMiddle) : unit.data.mainRig.position;
            Vector3 segment = current - previous;
            // A near-zero segment, as in a step without movement, uses fraction 0 and avoids
            // division by zero.
            float segmentFraction = segment.sqrMagnitude > 0.000001f
                ? Mathf.Clamp01(Vector3.Dot(hitboxPoint - previous, segment) / segment.sqrMagnitude)
                : 0f;
            Vector3 swept = previous + segment * segmentFraction;
            float dx = hitboxPoint.x - swept.x;
            float dz = hitboxPoint.z - swept.z;
            float hit = ArenaBoulderRules.HitRadius(roll.Radius);
            if (dx * dx + dz * dz > hit * hit) continue;
            roll.Hit.Add(unit);
            if (roll.Clock.Damage > 0f && unit.data.healthHandler)
                ((Damagable)unit.data.healthHandler).TakeDamage(ArenaSpellDamage.ForTarget(roll.Clock.Damage, target.Tower), Vector3.zero, (Unit)null, DamageType.None);
            // Alive is checked again because the damage just dealt may have killed the unit.
            if (!Alive(unit) || target.Stationary || !Alive(target.Root)) continue;
            if (Heavy(target.Root))
            {
                Family heavyGroup;
                // HashSet.Add returns false for a root already hit, so several members of one
                // heavy family cause a single slow and a stun at half the roll's stun time.
                if (roll.HeavyHit.Add(target.Root) && groups.TryGetValue(target.Root, out heavyGroup))
                    foreach (Target member in heavyGroup.Members)
                    {
                        if (!Alive(member.Unit) || member.Stationary) continue;
                        ArenaBoulderStatus heavyStatus = ArenaBoulderStatus.Get(member.Unit, member.Bodies);
                        heavyStatus.Slow(roll.SlowPercent / 100f, roll.SlowDuration);
                        heavyStatus.Stun(roll.Stun * 0.5f);
                    }
            }
            else Capture(roll, target.Root);
        }
        }
        finally { ArenaFriendlyFire.End(ownerTeam); }
    }

    /// <summary>
    /// Steers every captured family toward a point just behind the boulder's centre, moving along
    /// with the roll.
    /// </summary>
    private void Drag(Roll roll, float dt)
    {
        Vector3 core = roll.Point(roll.Clock.Travel);
        foreach (KeyValuePair<Unit, List<ArenaBoulderStatus>> entry in roll.Captured)
        {
            Unit root = entry.Key;
            if (!Alive(root)) continue;
            Vector3 current = root.data.mainRig.position;
            Vector3 desired = core;
            // The target sits 15% of the radius behind the centre. The sideways offset is kept but
            // clamped to ±45% of the radius: with radius 2 and heading (1,0,0), a root 1.5 to the
            // side is pulled in to 0.9.
            desired -= roll.Heading * roll.Radius * 0.15f;
            Vector3 lateral = new Vector3(-roll.Heading.z, 0f, roll.Heading.x);
            desired += lateral * Mathf.Clamp(Vector3.Dot(current - core, lateral),
                -roll.Radius * 0.45f, roll.Radius * 0.45f);
            // Spring gain 10 toward the target point, plus the roll's forward speed. The vertical
            // part is zeroed so gravity and jumps are untouched. The sum is capped at the larger
            // of 12 and speed + 5.
            Vector3 velocity = (desired - current) * 10f; velocity.y = 0f;
            velocity += roll.Heading * roll.Clock.Speed;
            velocity = Vector3.ClampMagnitude(velocity, Mathf.Max(12f, roll.Clock.Speed + 5f));
            Vector3 current_velocity = root.data.mainRig.velocity; current_velocity.y = 0f;
            // The velocity change per step is capped at 80·dt; with dt 0.02 that is 1.6 units/s.
            Vector3 correction = Vector3.ClampMagnitude(velocity - current_velocity, 80f * dt);
            Family group;
            if (!groups.TryGetValue(root, out group)) continue;
            // A kinematic root ignores forces. Every member body is offset by the same step,
            // capped at (speed + 5)·dt, so the family keeps its shape.
            if (root.data.mainRig.isKinematic)
            {
                Vector3 move = Vector3.ClampMagnitude(desired - current, (roll.Clock.Speed + 5f) * dt); move.y = 0f;
                foreach (Target member in group.Members)
                    for (int index = 0; index < member.Bodies.Length; index++)
                        if (member.Bodies[index]) member.Positions[index] = member.Bodies[index].position;
                foreach (Target member in group.Members)
                {
                    for (int index = 0; index < member.Bodies.Length; index++) if (member.Bodies[index]) member.Bodies[index].position = member.Positions[index] + move;
                    member.Unit.GetComponent<ArenaUnitDeployment>()?.ShiftFloor(move);
                }
                continue;
            }
            foreach (Target member in group.Members)
            {
                if (!Alive(member.Unit) || member.Stationary) continue;
                foreach (Rigidbody body in member.Bodies)
                    if (body && !body.isKinematic && body.gameObject.activeInHierarchy) body.AddForce(correction, ForceMode.VelocityChange);
            }
        }
    }

    /// <summary>
    /// Runs only once per roll. Stun is true at the roll's natural end, but false when the roll is
    /// removed early.
    /// </summary>
    private void Release(Roll roll, bool stun)
    {
        if (roll.Released) return;
        roll.Released = true;
        foreach (List<ArenaBoulderStatus> roots in roll.Captured.Values)
            foreach (ArenaBoulderStatus status in roots) if (status) status.Release(roll, stun, roll.Stun);
        roll.Captured.Clear();
    }

    private void FixedUpdate()
    {
        if (rolls.Count == 0) return;
        // While the simulation is paused only the audio position is kept in step; clocks, hits and
        // drag stay frozen.
        if (!ArenaSpellSimulation.Playing(gameObject.scene))
            foreach (Roll paused in rolls)
                ArenaSpellAudio.Advance(paused.Sound, paused.Clock.Elapsed, false);
        else {
        float dt = Time.fixedDeltaTime;
        if (dt <= 0f) return;
        refresh -= dt;
        if (refresh <= 0f) { RefreshTargets(); refresh = 0.1f; }
        // The loop walks backwards because Remove deletes the roll from this list.
        for (int index = rolls.Count - 1; index >= 0; index--)
        {
            Roll roll = rolls[index];
            // Order matters. The clock advances first, so the hit test sees this step's segment,
            // drag runs only while moving, and the stun release happens before a finished roll is
            // removed.
            roll.Clock.Advance(dt);
            ArenaSpellAudio.Advance(roll.Sound, roll.Clock.Elapsed, true);
            if (roll.Clock.SweptThisStep) Hit(roll);
            if (!roll.Clock.Waiting && !roll.Clock.Ended) Drag(roll, dt);
            if (roll.Clock.EndedThisStep) Release(roll, true);
            if (roll.Finished) Remove(roll);
        }
        }
    }

    private void LateUpdate()
    {
        if (!ArenaSpellSimulation.Active(gameObject.scene)) return;
        // Time since the last fixed step, clamped to one step, so the boulder is drawn between
        // physics positions; it is zero while paused to avoid extrapolating.
        float cadence = ArenaSpellSimulation.Playing(gameObject.scene) ?
            Mathf.Clamp(Time.time - Time.fixedTime, 0f, Time.fixedDeltaTime) : 0f;
        foreach (Roll roll in rolls)
        {
            float travel = roll.Clock.VisualTravel(cadence);
            Vector3 center = ArenaSpellPlacement.Floor(roll.Point(travel));
            roll.Visual.Draw(center, travel, roll.Clock.VisualSink(cadence), 1f);
        }
    }

    internal void Remove(Roll roll)
    {
        Release(roll, false); roll.Visual?.Dispose(); ArenaSpellAudio.End(roll.Sound);
        rolls.Remove(roll);
        // Once no roll remains the caches are emptied, and the next Create rebuilds them.
        if (rolls.Count == 0) { targets.Clear(); groups.Clear(); }
    }
    internal void Clear()
    {
        // Backwards, because Remove changes the list.
        for (int index = rolls.Count - 1; index >= 0; index--) Remove(rolls[index]);
        ArenaBoulderStatus.Clear(gameObject.scene); targets.Clear(); groups.Clear(); seen.Clear(); removed.Clear();
    }
    private void OnDestroy() { Clear(); }
}

/// <summary>
/// Is recognises a boulder blueprint by the spell body Kind set during registration.
/// </summary>
internal static class ArenaBoulderUnits
{
    internal static readonly Landfall.TABS.DatabaseID BaseId = new Landfall.TABS.DatabaseID(1739210401, 111);
    internal static readonly Landfall.TABS.DatabaseID TemplateId = new Landfall.TABS.DatabaseID(1739210401, 112);
    internal static readonly Landfall.TABS.DatabaseID SavedId = new Landfall.TABS.DatabaseID(-2, 1739210506);
    internal static Landfall.TABS.UnitBlueprint Blueprint;
    private static bool registering, failed;
    internal static bool Is(Landfall.TABS.UnitBlueprint blueprint)
    {
        GameObject body = blueprint ? blueprint.UnitBase : null;
        return body && body.GetComponent<ArenaSpellBody>()?.Kind == 1;
    }
    
    /// <summary>
    /// Registers the boulder base and blueprint at most once. It returns early when already
    /// registered, while registering, after a failure, or when the Whirlpool blueprint or the
    /// content database is missing. The database's private dictionaries are reached through Harmony
    /// reflection.
    /// </summary>
    internal static void Ensure(DM.ContentDatabase database)
    {
        if (Blueprint || registering || failed || !ArenaSpellUnits.Whirlpool || database?.LandfallContentDatabase == null) return;
        registering = true; GameObject earlyStorage = null;
        try
        {
            ArenaBoulderAssets.Ensure();
            DM.LandfallContentDatabase content = database.LandfallContentDatabase;
            var bases = (Dictionary<Landfall.TABS.DatabaseID, UnityEngine.GameObject>)HarmonyLib.AccessTools.Field(typeof(DM.LandfallContentDatabase), "m_unitBases").GetValue(content);
            var entities = (Dictionary<Landfall.TABS.DatabaseID, Landfall.TABS.UnitBlueprint>)HarmonyLib.AccessTools.Field(typeof(DM.LandfallContentDatabase), "m_unitBlueprints").GetValue(content);
            var loaded = (Dictionary<Landfall.TABS.DatabaseID, UnityEngine.Object>)HarmonyLib.AccessTools.Field(typeof(DM.AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
            // When an id is already in use, nothing is overwritten. The throw reaches the catch,
            // which sets failed, so later calls do not retry.
            if (bases.ContainsKey(BaseId) || entities.ContainsKey(TemplateId) || loaded.ContainsKey(BaseId) || loaded.ContainsKey(TemplateId))
                throw new System.InvalidOperationException("Boulder content identity is occupied; existing content was preserved.");
            // Clones are parented under an inactive object kept across scene loads, so they stay
            // inert and persist.
            earlyStorage = new GameObject("Arena Boulder prefab storage"); earlyStorage.SetActive(false); UnityEngine.Object.DontDestroyOnLoad(earlyStorage);
            Landfall.TABS.UnitBlueprint whirlpool = ArenaSpellUnits.Whirlpool;
            GameObject baseObject = UnityEngine.Object.Instantiate(whirlpool.UnitBase, earlyStorage.transform, false);
            baseObject.name = "Boulder (spell)";
            Landfall.TABS.Unit unit = baseObject.GetComponent<Landfall.TABS.Unit>();
            ArenaSpellBody body = baseObject.GetComponent<ArenaSpellBody>();
            // The cloned spell visual is removed before the boulder model takes its place.
            if (body.Visual) { body.Visual.SetActive(false); UnityEngine.Object.Destroy(body.Visual); }
            body.Kind = 1;
            // The entity is shallow-copied so that setting GUID and Name does not change the
            // source unit's entity.
            Landfall.TABS.DatabaseEntity entity = unit.Entity.ShallowCopy();
            entity.GUID = BaseId;
            entity.Name = baseObject.name;
            entity.SetSpriteIcon(ArenaBoulderAssets.Icon);
            HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.Unit), "m_entity").SetValue(unit, entity);
            body.Visual = ArenaBoulderAssets.StaticModel(baseObject.transform);
            object floorVb = unit.PlacementSquare;
            // Placement square size and offset are scaled by 0.88.
            HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.PlacementSquare), "m_size").SetValue(floorVb, new UnityEngine.Vector3(3.6f, 3.3f, 3.6f) * 0.88f);
            HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.PlacementSquare), "m_offset").SetValue(floorVb, new UnityEngine.Vector3(0f, 1.65f, 0f) * 0.88f);
            HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.Unit), "m_placementSquare").SetValue(unit, floorVb);
            HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.Unit), "m_placementMesh").SetValue(unit, ArenaBoulderAssets.Mesh);
            Landfall.TABS.UnitBlueprint blueprint = UnityEngine.Object.Instantiate(whirlpool);
            blueprint.name = "R. Boulder";
            Landfall.TABS.DatabaseEntity blueprintEntity = whirlpool.Entity.ShallowCopy();
            blueprintEntity.GUID = TemplateId;
            blueprintEntity.Name = blueprint.name;
            blueprintEntity.SetSpriteIcon(ArenaBoulderAssets.Icon);
            HarmonyLib.AccessTools.Field(typeof(Landfall.TABS.UnitBlueprint), "m_entity").SetValue(blueprint, blueprintEntity);
            blueprint.UnitBase = baseObject; blueprint.health = 1f;
            blueprint.damageMultiplier = 1f; blueprint.attackSpeedMultiplier = 1f;
            blueprint.movementSpeedMuiltiplier = 1f; blueprint.customCost = 400;
            blueprint.useCustomCost = true;
            blueprint.UnitDescription = "MelneRen Boulder spell. 60 damage once per enemy at 1x Damage. Movement Speed controls rolling and travel speed; Attack Speed is unused. Troops below 3x Weight are carried, then stunned for 1.2 seconds. Heavier troops receive a 10% slow fading over 3 seconds instead. No HP bar or combat body.";
            unit.unitBlueprint = blueprint;
            ArenaBuildingUnits.Silence(blueprint);
            ArenaPlaceableBuilding.Freeze(baseObject);
            // The base and blueprint are added to both content dictionaries and to the
            // loaded-asset table. Blueprint is set last, so it stays null if an earlier step
            // throws.
            bases.Add(BaseId, baseObject); entities.Add(TemplateId, blueprint);
            loaded.Add(BaseId, baseObject); loaded.Add(TemplateId, blueprint); Blueprint = blueprint;
            MelneRen.Instance.LogBuilding("Registered editable Boulder spell body; Movement Speed controls the roll.", false);
        }
        catch (System.Exception e) {
            // On failure the storage object, and with it the cloned base, is destroyed.
            failed = true; if (earlyStorage) UnityEngine.Object.Destroy(earlyStorage);
            MelneRen.Instance.LogBuilding("Boulder registration failed: " + e, true);
        }
        finally { registering = false; }
    }
    /// <summary>
    /// Adds the boulder to the unit editor's base list. It needs a non-empty list and skips when an
    /// entry already points at the boulder's base. The restriction is copied from the first entry.
    /// </summary>
    internal static void RegisterEditor(Landfall.TABS.UnitEditor.UnitEditorManager editor)
    {
        Ensure(DM.ContentDatabase.Instance());
        if (!Blueprint || editor.UnitBases == null || editor.UnitBases.Length == 0 ||
            System.Linq.Enumerable.Any(editor.UnitBases, b => b.UnitBaseBlueprint &&
                b.UnitBaseBlueprint.UnitBase == Blueprint.UnitBase)) return;
        editor.UnitBases = System.Linq.Enumerable.ToArray(System.Linq.Enumerable.Concat(
            editor.UnitBases, new[] { new Landfall.TABS.UnitEditor.UnitEditorManager.UnitBaseWrapper {
                UnitBaseBlueprint = Blueprint, BaseDisplayName = "Boulder (spell)",
                BaseIcon = ArenaBoulderAssets.Icon, UnitBaseRestriction = editor.UnitBases[0].UnitBaseRestriction } }));
    }
}
