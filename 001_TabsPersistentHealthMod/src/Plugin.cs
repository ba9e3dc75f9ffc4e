/*
 * Makes Car and Volkswagen units act as solid bodies for other units. Their surface is measured
 * from their own colliders, so AI targeting distances and melee hit points use the closest point
 * on the car. It also keeps a rider's colliders, joints and solver settings apart from the car it
 * mounts. Other Harmony patches let a helper take over assassin poof effects, and spawn converted
 * humanoids from temporary blueprint copies that carry the root unit's weapons.
 * CompanionUnitSession saves edits to a formation member only if nothing changed it in the
 * meantime, and EffectRadiusLines rescales line and trail renderers around a center.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.RuntimeCleanup;
using Unity.Entities;
using Unity.Jobs;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// The three AssassinPoofEffect prefixes share one rule: when TryAttachToSpawnedUnit returns
    /// true the prefix returns false, and Harmony then skips the original method.
    /// </summary>
    [HarmonyPatch(typeof(AssassinPoofEffect), "Start")]
    internal static class NativeAssassinPoofStartOverridePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Prefix(AssassinPoofEffect __instance) => !AssassinPoofCompatibility.TryAttachToSpawnedUnit(__instance);
    }

    /// <summary>
    /// Same rule as the Start patch, applied to every Update call, so a poof not handled at Start
    /// can still be taken over later.
    /// </summary>
    [HarmonyPatch(typeof(AssassinPoofEffect), "Update")]
    internal static class NativeAssassinPoofUpdateOverridePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Prefix(AssassinPoofEffect __instance) => !AssassinPoofCompatibility.TryAttachToSpawnedUnit(__instance);
    }

    /// <summary>
    /// Same rule for a manual DoThePoof call.
    /// </summary>
    [HarmonyPatch(typeof(AssassinPoofEffect), "DoThePoof")]
    internal static class NativeAssassinPoofManualOverridePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static bool Prefix(AssassinPoofEffect __instance) => !AssassinPoofCompatibility.TryAttachToSpawnedUnit(__instance);
    }

    /// <summary>Closest-surface geometry for Car and Volkswagen units.</summary>
    internal sealed class CarBodySupport : MonoBehaviour
    {
        /// <summary>
        /// Registry of enabled supports. HasCars reads it, so the per-frame target refresh costs
        /// nothing while no car is present.
        /// </summary>
        private static readonly HashSet<CarBodySupport> Active = new HashSet<CarBodySupport>();
        /// <summary>
        /// Built once by Ensure. Null means the cache has not been built yet, and TryClosestPoint
        /// then reports no surface.
        /// </summary>
        private Collider[] _colliders;
        internal Unit Unit { get; private set; }
        internal Rigidbody Chassis => Unit?.data?.mainRig;
        internal static bool HasCars => Active.Count != 0;

        /// <summary>
        /// Matches the blueprint's base asset by name, ignoring case. A null asset returns false.
        /// </summary>
        internal static bool IsCarBase(GameObject asset) =>
            asset != null && (string.Equals(asset.name, "Car", StringComparison.OrdinalIgnoreCase) ||
                              string.Equals(asset.name, "Volkswagen", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// Returns null for any unit that is not a car. It reuses an existing component and builds
        /// the collider cache only on the first call, so calls from both InitializeECSUnit and Bind
        /// are harmless.
        /// </summary>
        internal static CarBodySupport Ensure(Unit unit)
        {
            if (unit == null || !IsCarBase(unit.unitBlueprint?.UnitBase)) return null;
            CarBodySupport support = unit.GetComponent<CarBodySupport>() ?? unit.gameObject.AddComponent<CarBodySupport>();
            support.Unit = unit;
            if (support._colliders == null)
            {
                List<Collider> colliders = new List<Collider>();
                // Includes inactive children, so colliders that are switched off now are cached
                // and then filtered at query time.
                foreach (Collider collider in unit.GetComponentsInChildren<Collider>(true))
                {
                    // Skips colliders under a nested Unit (such as a rider) or under a Holdable,
                    // so only the car's own body counts.
                    if (collider.GetComponentInParent<Unit>() != unit || collider.GetComponentInParent<Holdable>() != null)
                        continue;
                    // ClosestPoint works only on primitive colliders and convex mesh colliders, so
                    // non-convex meshes are left out.
                    if (!(collider is BoxCollider || collider is SphereCollider || collider is CapsuleCollider) &&
                        !(collider is MeshCollider mesh && mesh.convex))
                        continue;
                    colliders.Add(collider);
                }
                support._colliders = colliders.ToArray();
            }
            // AddComponent runs OnEnable while Unit is still null, and OnEnable then does nothing,
            // so registration has to happen here.
            if (support.isActiveAndEnabled) Active.Add(support);
            return support;
        }

        internal bool TryDistance(Vector3 origin, out float distance)
        {
            return TryClosestPoint(origin, out Vector3 ignored, out distance);
        }

        /// <summary>
        /// Compares squared distances and takes the square root of the winner only, then subtracts
        /// 0.3. For example, a nearest squared distance of 4 gives 2 - 0.3 = 1.7, and a point
        /// within 0.3 of the surface gives a negative result. On failure the point stays at origin
        /// and the distance stays infinite.
        /// </summary>
        internal bool TryClosestPoint(Vector3 origin, out Vector3 point, out float distance)
        {
            point = origin;
            distance = float.PositiveInfinity;
            // `data?.Dead != false` rejects a unit that is dead and also one whose data is
            // missing.
            if (!TracingGeometry.IsFinite(origin) || Unit == null || Unit.dead || Unit.data?.Dead != false || _colliders == null)
                return false;

            foreach (Collider collider in _colliders)
            {
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy || collider.isTrigger) continue;
                Vector3 nearest = collider.ClosestPoint(origin);
                float d = (nearest - origin).sqrMagnitude;
                // NaN results from degenerate colliders are ignored instead of winning the
                // comparison.
                if (!float.IsNaN(d) && d < distance)
                {
                    distance = d;
                    point = nearest;
                }
            }

            // Infinity here means no enabled, active, non-trigger collider produced a point.
            if (float.IsInfinity(distance)) return false;
            distance = Mathf.Sqrt(distance) - 0.3f;
            return true;
        }

        /// <summary>
        /// Unit is null until Ensure has run, so a fresh component is not registered early.
        /// </summary>
        private void OnEnable() { if (Unit != null) Active.Add(this); }
        private void OnDisable() => Active.Remove(this);
        private void OnDestroy() => Active.Remove(this);

        /// <summary>Replace the cached distances of units targeting a car with the distance to its surface.</summary>
        internal static void RefreshTargets()
        {
            World world = World.Active;
            Landfall.TABS.AI.Systems.TeamSystem teams = world?.GetExistingManager<Landfall.TABS.AI.Systems.TeamSystem>();
            if (teams == null) return;

            EntityManager entities = world.GetExistingManager<EntityManager>();
            if (entities == null || !entities.IsCreated) return;

            foreach (Unit source in teams.GetAllUnits())
            {
                if (source == null || source.dead || source.api == null || source.api.IsPossessed || source.api.IsRemotelyControlled) continue;
                GameObjectEntity holder = source.GetComponent<GameObjectEntity>();
                // The entity must belong to the active world's manager and still exist, or the
                // component reads below would be invalid.
                if (holder == null || holder.EntityManager != entities || !entities.Exists(holder.Entity)) continue;
                if (!entities.HasComponent<Landfall.TABS.AI.Components.Tags.HasTargetTag>(holder.Entity) ||
                    !entities.HasComponent<Landfall.TABS.AI.Components.TargetData>(holder.Entity) ||
                    !entities.HasComponent<Landfall.TABS.AI.Components.Range>(holder.Entity)) continue;

                Landfall.TABS.AI.Components.Tags.HasTargetTag tag = entities.GetComponentData<Landfall.TABS.AI.Components.Tags.HasTargetTag>(holder.Entity);
                // A null or destroyed target entity is skipped before the data handler is looked
                // up.
                if (tag.Target == Entity.Null || !entities.Exists(tag.Target)) continue;

                Unit target = teams.GetDataHandler(tag.Target)?.unit;

                CarBodySupport support = target != null ? target.GetComponent<CarBodySupport>() : null;
                if (support == null || !support.TryDistance(source.api.GetPredictedPosition(), out float shellDistance)) continue;

                Landfall.TABS.AI.Components.TargetData data = entities.GetComponentData<Landfall.TABS.AI.Components.TargetData>(holder.Entity);
                Landfall.TABS.AI.Components.Range range = entities.GetComponentData<Landfall.TABS.AI.Components.Range>(holder.Entity);
                data.DistanceToTarget = shellDistance;
                // Example: shellDistance 1.7 with AttackRange 2 counts as in attack range. 1.7 +
                // 0.3 = 2.0 with PreferredRange 2 also counts, because adding 0.3 back compares
                // the preferred range against the raw surface distance.
                data.TargetInAttackRange = shellDistance <= range.AttackRange ? 1 : 0;
                data.TargetInPreferredRange = shellDistance + 0.3f <= range.PreferredRange ? 1 : 0;
                // Writes the adjusted distance and range flags back to the source's entity so
                // CanSeeSystem reads them.
                entities.SetComponentData(holder.Entity, data);
            }
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
    internal static class CarBodyInitializePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitAPI __instance) => CarBodySupport.Ensure(__instance.GetComponent<Unit>());
    }

    /// <summary>Refresh cached ECS distances to cars before the visibility system updates.</summary>
    [HarmonyPatch(typeof(Landfall.TABS.AI.Systems.CanSeeSystem), "OnUpdate")]
    internal static class CarTargetSurfacePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(JobHandle inputDeps)
        {
            if (!CarBodySupport.HasCars) return;
            inputDeps.Complete();
            CarBodySupport.RefreshTargets();
        }
    }

    /// <summary>Aim melee damage at the closest point of the car's surface.</summary>
    [HarmonyPatch(typeof(MeleeWeapon), "Attack")]
    internal static class CarMeleeSurfaceAimPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(MeleeWeapon __instance, Rigidbody targetRig, Transform ___forcePoint, ref Vector3 position)
        {
            CarBodySupport support = targetRig != null ? targetRig.GetComponentInParent<CarBodySupport>() : null;
            if (support != null && support.TryClosestPoint(___forcePoint != null ? ___forcePoint.position : __instance.transform.position,
                    out Vector3 surface, out _))
                position = surface;
        }
    }

    /// <summary>Ordinary units can mount cars/Volkswagens. Keep their whole physics body off the car's body.</summary>
    internal sealed class CarRiderPhysics : MonoBehaviour
    {
        /// <summary>
        /// Every bound rider. Bind searches it to pair up riders of the same car.
        /// </summary>
        private static readonly HashSet<CarRiderPhysics> Riders = new HashSet<CarRiderPhysics>();
        private Mount _mount;
        /// <summary>
        /// Collider pairs this rider set to ignore. Release turns each one back on.
        /// </summary>
        private readonly List<Pair> _pairs = new List<Pair>();
        /// <summary>
        /// Joints made through AttachJoint while mounted. Release destroys them.
        /// </summary>
        private readonly List<ConfigurableJoint> _joints = new List<ConfigurableJoint>();
        /// <summary>
        /// Solver counts as they were before Bind raised them.
        /// </summary>
        private readonly List<Solver> _solvers = new List<Solver>();
        private Collider[] _colliders;
        private bool _released;
        internal CarBodySupport Car { get; private set; }

        /// <summary>
        /// Called after EnterMount. It acts only when the mounted unit is a car and the mount is
        /// active. Release comes first, so state from an earlier binding is restored before the
        /// flag is cleared and new state is recorded.
        /// </summary>
        internal static void Bind(Mount mount)
        {
            CarBodySupport support = CarBodySupport.Ensure(mount?.OtherData?.unit);
            if (support == null || !mount.IsMounted) return;
            CarRiderPhysics rider = mount.GetComponent<CarRiderPhysics>() ?? mount.gameObject.AddComponent<CarRiderPhysics>();
            rider.Release();
            rider._released = false;
            rider._mount = mount;
            rider.Car = support;
            rider._colliders = mount.GetComponentsInChildren<Collider>(true);

            // The car's children can include rider colliders, so only colliders whose parent Unit
            // is the car itself are ignored here.
            Collider[] bodies = support.GetComponentsInChildren<Collider>(true);
            foreach (Collider part in rider._colliders)
                foreach (Collider body in bodies)
                    if (body.GetComponentInParent<Unit>() == support.Unit)
                        rider.Ignore(part, body);

            // Riders of the same car ignore each other's colliders.
            foreach (CarRiderPhysics other in Riders)
            {
                // Only riders still mounted on this same car are paired. Each pair records the
                // other rider so it can be restored when that rider leaves.
                if (other.Car != support || other._mount == null || !other._mount.IsMounted) continue;
                foreach (Collider left in rider._colliders)
                    foreach (Collider right in other._colliders)
                        rider.Ignore(left, right, other);
            }

            // Only the rider's own rigidbodies get the higher minimums, 12 iterations and 4
            // velocity iterations. For example, 6 becomes 12, while 20 stays 20.
            foreach (Rigidbody body in mount.GetComponentsInChildren<Rigidbody>(true))
            {
                if (body.GetComponentInParent<Unit>() != mount.GetComponent<Unit>()) continue;
                rider._solvers.Add(new Solver { Rig = body, Iterations = body.solverIterations, Velocity = body.solverVelocityIterations });
                body.solverIterations = Mathf.Max(body.solverIterations, 12);
                body.solverVelocityIterations = Mathf.Max(body.solverVelocityIterations, 4);
            }
            Riders.Add(rider);
        }

        private void Ignore(Collider first, Collider second, CarRiderPhysics other = null)
        {
            // Pairs that already ignore each other are not recorded, so Release never turns on a
            // collision that something else turned off.
            if (first == null || second == null || first == second || Physics.GetIgnoreCollision(first, second)) return;
            Physics.IgnoreCollision(first, second, true);
            _pairs.Add(new Pair { First = first, Second = second, Other = other, HasOther = other != null });
        }

        /// <summary>
        /// Returns the rider's component only while it is bound and mounted and the vehicle body
        /// belongs to its car. Otherwise it returns null, and AttachJoint runs unchanged.
        /// </summary>
        internal static CarRiderPhysics For(Rigidbody rider, Rigidbody vehicle)
        {
            CarRiderPhysics physics = rider ? rider.GetComponentInParent<CarRiderPhysics>() : null;
            return physics != null && !physics._released && physics._mount != null && physics._mount.IsMounted &&
                   physics.Car != null && vehicle && vehicle.GetComponentInParent<Unit>() == physics.Car.Unit
                ? physics
                : null;
        }

        internal void Track(ConfigurableJoint joint)
        {
            if (joint == null) return;
            // Turns off collision between the two bodies the joint connects.
            joint.enableCollision = false;
            _joints.Add(joint);
        }

        private void FixedUpdate()
        {
            if (_released) return;
            // Ending the mount or disabling the car releases everything at the next physics step.
            if (_mount == null || !_mount.IsMounted || Car == null || !Car.isActiveAndEnabled)
            {
                Release();
                return;
            }

            // Walks backwards so RemoveAt does not shift pairs still to be visited. A
            // rider-to-rider pair is restored once the other rider has released or been destroyed.
            for (int index = _pairs.Count - 1; index >= 0; index--)
            {
                Pair pair = _pairs[index];
                if (!pair.HasOther) continue;
                if (pair.Other != null && !pair.Other._released) continue;

                Restore(pair);
                _pairs.RemoveAt(index);
            }
        }

        private static void Restore(Pair pair)
        {
            if (pair.First != null && pair.Second != null)
                Physics.IgnoreCollision(pair.First, pair.Second, false);
        }

        /// <summary>
        /// Safe to repeat, because each list is cleared. A solver count goes back only if it still
        /// equals the raised value, so a change made by other code in the meantime is kept.
        /// Example: 6 was raised to 12, and if it is still 12 it returns to 6.
        /// </summary>
        private void Release()
        {
            _released = true;
            Riders.Remove(this);
            foreach (Pair pair in _pairs) Restore(pair);
            _pairs.Clear();
            foreach (ConfigurableJoint joint in _joints) if (joint) Destroy(joint);
            _joints.Clear();
            foreach (Solver solver in _solvers)
            {
                if (solver.Rig == null) continue;
                if (solver.Rig.solverIterations == Mathf.Max(solver.Iterations, 12)) solver.Rig.solverIterations = solver.Iterations;
                if (solver.Rig.solverVelocityIterations == Mathf.Max(solver.Velocity, 4))
                    solver.Rig.solverVelocityIterations = solver.Velocity;
            }
            _solvers.Clear();
        }

        private void OnDisable() => Release();
        private void OnDestroy() => Release();
        /// <summary>
        /// HasOther marks rider-to-rider pairs even after Other has been destroyed and compares as
        /// null.
        /// </summary>
        private sealed class Pair { internal Collider First, Second; internal CarRiderPhysics Other; internal bool HasOther; }
        private sealed class Solver { internal Rigidbody Rig; internal int Iterations, Velocity; }
    }

    [HarmonyPatch(typeof(Mount), "EnterMount")]
    internal static class CarRiderMountedPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(Mount __instance) => CarRiderPhysics.Bind(__instance);
    }

    /// <summary>Redirect rider joints on a car to its chassis, then track the created joint.</summary>
    [HarmonyPatch(typeof(JointActions), "AttachJoint", typeof(Rigidbody), typeof(Rigidbody), typeof(float), typeof(float), typeof(bool), typeof(bool), typeof(float))]
    internal static class CarRiderSeatJointPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(Rigidbody __0, ref Rigidbody __1, out CarRiderPhysics __state)
        {
            __state = CarRiderPhysics.For(__0, __1);
            if (__state?.Car.Chassis != null) __1 = __state.Car.Chassis;
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(CarRiderPhysics __state, ConfigurableJoint __result) => __state?.Track(__result);
    }

    /// <summary>
    /// Takes a snapshot of one formation member when it opens. Save writes only if the formation,
    /// the member and every JSON field still match that snapshot.
    /// </summary>
    internal sealed class CompanionUnitSession
    {
        internal readonly FormationMember Member;
        internal readonly UnitBlueprint Source;
        private readonly UnitFormation _formation;
        private readonly DatabaseID _parent, _unit;
        private string _copy, _stats, _abilities, _equipment;

        internal CompanionUnitSession(UnitFormation formation, int index, DatabaseID parent)
        {
            // A bad index or a null member throws ArgumentException. A member whose blueprint
            // cannot be resolved throws InvalidOperationException.
            if (formation?.units == null || index < 0 || index >= formation.units.Count || formation.units[index] == null)
                throw new ArgumentException("This added unit is no longer available.");
            _formation = formation;
            Member = formation.units[index];
            _parent = parent;
            _unit = Member.unit;
            Source = UnitFormationData.ResolveMember(Member);
            if (Source?.Entity == null || Source.UnitBase == null) throw new InvalidOperationException("This added unit is unavailable.");
            Remember();
        }

        /// <summary>
        /// The edited unit needs an entity and a base unit, and must not lead back to the parent
        /// and form a cycle.
        /// </summary>
        internal bool Allows(UnitBlueprint unit) =>
            unit?.Entity != null && unit.UnitBase != null && !UnitFormationData.WouldCreateCycle(unit, _parent);

        internal bool Save(UnitFormation current, UnitBlueprint edited)
        {
            // Returns false without writing if the formation was replaced, the member was removed
            // or changed, or the edited unit is not allowed.
            if (!ReferenceEquals(current, _formation) ||
                current.units?.Contains(Member) != true ||
                Member.unit != _unit || Member.copyJson != _copy || Member.statsJson != _stats ||
                Member.abilitiesJson != _abilities || Member.equipmentJson != _equipment || !Allows(edited))
                return false;
            // Stores the whole edited unit as a full-unit equipment recipe and clears abilities
            // and stats. The snapshot is then retaken, so a later Save from this session still
            // matches.
            string equipment = JsonUtility.ToJson(new SerializedFormationEquipment { fullUnit = true, recipe = RiderRecipe.Capture(edited) });
            Member.equipmentJson = equipment;
            Member.abilitiesJson = null;
            UnitFormationStats.Commit(Member, null);
            FormationEquipmentData.Invalidate(Member);
            Remember();
            return true;
        }

        private void Remember()
        {
            _copy = Member.copyJson;
            _stats = Member.statsJson;
            _abilities = Member.abilitiesJson;
            _equipment = Member.equipmentJson;
        }
    }

    /// <summary>Converted humanoids always receive the complete normal and ranged weapon lists.</summary>
    internal static class ConversionWeaponLoadout
    {
        /// <summary>
        /// Replaces the weapons and copies the blueprint's weapon-handling settings. Field names
        /// are used as the game declares them.
        /// </summary>
        internal static void Copy(UnitBlueprint target, UnitBlueprint source)
        {
            UnitDefaultsData.ReplaceWeapons(target, source);
            target.holdinigWithTwoHands = source.holdinigWithTwoHands;
            target.attackSpeedMultiplier = source.attackSpeedMultiplier;
            target.damageMultiplier = source.damageMultiplier;
            target.rangeMultiplier = source.rangeMultiplier;
            target.scaleWeapons = source.scaleWeapons;
            target.weaponSeparation = source.weaponSeparation;
            target.removeCloseRangeMiss = source.removeCloseRangeMiss;
            UnitWeaponData.Copy(target, source);
        }
    }

    /// <summary>Spawn converted humanoids from temporary blueprint copies that carry the root unit's weapon settings.</summary>
    [HarmonyPatch(typeof(UnitSpawner), "Spawn")]
    internal static class ConversionWeaponSpawn
    {
        internal sealed class State { internal UnitBlueprint Original, Ranged; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(UnitSpawner __instance, Unit ___rootUnit, bool ___isHumanoid, out State __state)
        {
            __state = null;
            if (!__instance.useRootWeapon || !__instance.spawnWithRootScaleAndMass || !___isHumanoid ||
                ___rootUnit == null || ___rootUnit.unitBlueprint == null) return;

            State saved = new State { Original = __instance.unitBlueprint, Ranged = __instance.rangedUnitBlueprint };
            GameObject owner = null;
            ConversionWeaponRecipes recipes = null;
            try
            {
                // A hidden owner object holds the copies and is handed to the
                // RuntimeGarbageCollector service. When the owner is destroyed, its OnDestroy
                // releases the copies.
                owner = new GameObject("Converted weapon recipes") { hideFlags = HideFlags.HideAndDontSave };
                recipes = owner.AddComponent<ConversionWeaponRecipes>();
                recipes.Normal = Duplicate(saved.Original, ___rootUnit.unitBlueprint);
                if (__instance.switchIfRanged)
                    recipes.Ranged = saved.Ranged == saved.Original ? recipes.Normal : Duplicate(saved.Ranged, ___rootUnit.unitBlueprint);

                ServiceLocator.GetService<RuntimeGarbageCollector>().AddGameObject(owner);
                // __state is set only after every step has succeeded, so Finalizer restores
                // blueprints only when they were actually swapped.
                __state = saved;
                __instance.unitBlueprint = recipes.Normal;
                if (__instance.switchIfRanged) __instance.rangedUnitBlueprint = recipes.Ranged;
            }
            catch (Exception e)
            {
                recipes?.Release();
                if (owner) UnityEngine.Object.Destroy(owner);
                BetterTracingPlugin.LogPluginWarning("Could not preserve converted weapon settings: " + e.Message);
            }
        }

        private static UnitBlueprint Duplicate(UnitBlueprint template, UnitBlueprint source)
        {
            // A null template gives null. If copying throws, the new instance is destroyed and the
            // exception is rethrown.
            if (template == null) return null;
            UnitBlueprint recipe = UnityEngine.Object.Instantiate(template);
            try
            {
                recipe.hideFlags = HideFlags.HideAndDontSave;
                ConversionWeaponLoadout.Copy(recipe, source);
                return recipe;
            }
            catch { UnityEngine.Object.Destroy(recipe); throw; }
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        private static Exception Finalizer(UnitSpawner __instance, State __state, Exception __exception)
        {
            if (__state != null)
            {
                __instance.unitBlueprint = __state.Original;
                __instance.rangedUnitBlueprint = __state.Ranged;
            }
            return __exception;
        }
    }

    internal sealed class ConversionWeaponRecipes : MonoBehaviour
    {
        internal UnitBlueprint Normal, Ranged;

        internal void Release()
        {
            // A shared copy is destroyed only once.
            if (Ranged != null && Ranged != Normal) Destroy(Ranged);
            if (Normal != null) Destroy(Normal);
            Normal = Ranged = null;
        }

        private void OnDestroy() => Release();
    }

    internal static class EffectRadiusLines
    {
        /// <summary>
        /// Private LineEffects fields, read and written by reflection in Resize.
        /// </summary>
        private static readonly FieldInfo Initialized = AccessTools.Field(typeof(LineEffects), "inited");
        private static readonly FieldInfo StartWidth = AccessTools.Field(typeof(LineEffects), "startWidth");
        private static readonly FieldInfo ScaleMultiplier = AccessTools.Field(typeof(LineEffects), "scaleMultiplier");

        internal sealed class State { internal Renderer Renderer; internal LineEffects Effect; internal float Inherited, RootScale; }

        /// <summary>
        /// Records each line or trail renderer owned by the root, with the effect's inherited scale
        /// and the renderer's root x scale at capture time. Renderers without LineEffects use 1.
        /// </summary>
        internal static List<State> Capture(GameObject root)
        {
            List<State> lines = new List<State>();
            foreach (Renderer renderer in root.GetComponentsInChildren<Renderer>(true))
            {
                if (!(renderer is LineRenderer || renderer is TrailRenderer) || !EffectRadiusVisuals.Owned(root.transform, renderer.transform)) continue;
                LineEffects effect = renderer is LineRenderer ? renderer.GetComponent<LineEffects>() : null;
                lines.Add(new State { Renderer = renderer, Effect = effect, Inherited = effect != null ? Inherited(effect) : 1f, RootScale = renderer.transform.root.localScale.x });
            }
            return lines;
        }

        /// <summary>
        /// Blends 1 toward the x scale by inheritScaleFactor. Example: factor 0.5 with lossy scale
        /// 2 gives 1.5, and factor 0 always gives 1.
        /// </summary>
        private static float Inherited(LineEffects effect) =>
            1f - effect.inheritScaleFactor + effect.transform.lossyScale.x * effect.inheritScaleFactor;

        /// <summary>Preserve per-unit line thickness while changing the radius itself.</summary>
        internal static void Resize(List<State> lines, Vector3 center, float factor)
        {
            // Scales each radius by factor about center. Renderers destroyed since Capture are
            // skipped.
            foreach (State state in lines)
            {
                if (state.Renderer == null) continue;

                if (state.Renderer is TrailRenderer trail)
                {
                    trail.widthMultiplier *= factor;
                    Vector3[] positions = new Vector3[trail.positionCount];
                    trail.GetPositions(positions);
                    // Example: center at the origin, point (2,0,0) and factor 1.5 give (3,0,0).
                    for (int index = 0; index < positions.Length; index++) positions[index] = center + (positions[index] - center) * factor;
                    trail.SetPositions(positions);
                    continue;
                }

                LineRenderer line = (LineRenderer)state.Renderer;
                LineEffects effect = state.Effect;
                if (effect != null)
                {
                    float inherited = Inherited(effect);
                    // The effect keeps its width in the units captured at start; express the new
                    // radius in those units while leaving the effect's own scale handling untouched.
                    float factorInOriginalUnits = factor * state.Inherited / (Mathf.Abs(inherited) > 0.00001f ? inherited : 1f);
                    // Once the effect is initialized its startWidth and scaleMultiplier drive the
                    // width, so they are updated. Before that, only widthMultiplier is adjusted.
                    if ((bool)Initialized.GetValue(effect))
                    {
                        StartWidth.SetValue(effect, (float)StartWidth.GetValue(effect) * factorInOriginalUnits);
                        ScaleMultiplier.SetValue(effect, inherited);
                        line.widthMultiplier *= factor;
                    }
                    else line.widthMultiplier *= factorInOriginalUnits;

                    float effectRoot = effect.transform.root.localScale.x;
                    // Example: factor 2, captured root scale 1 and current root scale 2 leave the
                    // radius unchanged. The root scale change already covers the resize.
                    if (effect.lineType == LineEffects.LineType.Circle && Mathf.Abs(effectRoot) > 0.00001f)
                        effect.radius *= factor * state.RootScale / effectRoot;
                    // Only function-type curves have their multiplier scaled. A null effects array
                    // is treated as empty.
                    foreach (LineEffectInstance instance in effect.effects ?? Array.Empty<LineEffectInstance>())
                        if (instance.curveType == LineEffectInstance.CurveType.Function)
                            instance.mainCurveMultiplier *= factor;
                    continue;
                }

                line.widthMultiplier *= factor;
                // Local-space lines keep their points and only get wider. World-space points are
                // moved outward from center.
                if (!line.useWorldSpace) continue;
                Vector3[] points = new Vector3[line.positionCount];
                line.GetPositions(points);
                for (int index = 0; index < points.Length; index++) points[index] = center + (points[index] - center) * factor;
                line.SetPositions(points);
            }
        }
    }
}
