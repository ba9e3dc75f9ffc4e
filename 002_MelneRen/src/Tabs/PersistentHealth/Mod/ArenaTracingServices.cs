/*
 * Links this arena mode to an optional tracing assembly and patches game targeting, slingshot
 * volleys, spawn collisions and one stomp ability. Install turns tracing methods into delegates,
 * registers two behaviour types and installs the other helpers. Release undoes the registrations
 * and clears the delegates. Each service wrapper gives a default answer when its delegate is
 * missing. Slingshot volleys are stretched into one projectile per release, and a per-weapon
 * SlingshotVolleyState keeps the weapon on cooldown until the volley ends. Bindings into the
 * MelneRen assembly are checked for shape first and throw InvalidOperationException when they
 * differ.
 */
using System;
using System.Linq;
using System.Linq.Expressions;
using System.Reflection;
using MelneRenLocal;
using HarmonyLib;
using Unity.Entities;
using UnityEngine;
using Landfall.TABS;
using Landfall.TABS.AI.Components;
using Landfall.TABS.AI.Components.Modifiers;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// All state is static and is set only by Install, so every wrapper returns its default until
    /// Install has run and again after Release.
    /// </summary>
    internal static class ArenaTracingServices
    {
        /// <summary>
        /// Each field stays null when the tracing assembly or its member is absent.
        /// </summary>
        private static Func<bool> s_enabled;
        private static Type s_guard;
        private static Type s_catalog;
        private static Action<RangeWeapon, GameObject[]> s_loaded;
        private static Func<Unit, string, float, bool> s_distance;

        /// <summary>
        /// The null-conditional invoke yields a nullable bool, and comparing it with true maps a
        /// missing delegate to false.
        /// </summary>
        internal static bool Enabled { get { return s_enabled?.Invoke() == true; } }
        internal static bool HasCollisionGuard(Unit unit)
        {
            // The `as Behaviour` cast makes a guard component that is not a Behaviour count as
            // absent, and a disabled guard also returns false.
            return s_guard != null &&
                (unit.GetComponent(s_guard) as Behaviour)?.enabled == true;
        }
        internal static void ApplyLoadedProjectiles(RangeWeapon weapon, GameObject[] displays)
        {
            s_loaded?.Invoke(weapon, displays);
        }
        internal static bool AllowsTargetDistance(Unit unit, string type, float distance)
        {
            // Without the tracing delegate every distance is allowed, so the two targeting
            // postfixes below leave results unchanged.
            return s_distance?.Invoke(unit, type, distance) ?? true;
        }

        internal static void Install(Harmony harmony)
        {
            // The assembly may be null; every lookup below uses null-conditional access, so the
            // matching field simply stays null.
            Assembly tracing = ArenaBetterTracing.Find();
            MethodInfo method = Find(tracing, "BetterTracingPlugin", "IsEnabled");
            // CreateDelegate throws if the found static method does not fit Func<bool>, which
            // stops Install before the later helpers are installed.
            if (method != null) s_enabled = (Func<bool>)Delegate.CreateDelegate(typeof(Func<bool>), method);
            s_guard = tracing?.GetType("Tabs.PersistentHealth.Mod.FastUnitCollisionGuard");
            method = Find(tracing, "WeaponLoadedProjectileVisual", "Apply");
            if (method != null) s_loaded = (Action<RangeWeapon, GameObject[]>)Delegate.CreateDelegate(
                typeof(Action<RangeWeapon, GameObject[]>), method);
            method = Find(tracing, "UnitBehaviourRuntime", "AllowsTargetDistance");
            if (method != null) s_distance = (Func<Unit, string, float, bool>)Delegate.CreateDelegate(
                typeof(Func<Unit, string, float, bool>), method);
            s_catalog = tracing?.GetType("Tabs.PersistentHealth.Mod.BehaviourCatalog");
            // The Invoke calls are null-conditional, so when the catalog type or its Register
            // method is not found both registrations are skipped.
            MethodInfo register = AccessTools.Method(s_catalog, "Register");
            // Each registration passes the full type name as the key, followed by a label and a
            // flag.
            register?.Invoke(null, new object[] {
                typeof(BuildingMovement).FullName, "BUILDING", true
            });
            register?.Invoke(null, new object[] {
                typeof(BuildingsOnlyTargeting).FullName, "BUILDINGS ONLY", false
            });
            // The helpers' bool results are ignored; each returns false when its MelneRen type is
            // not found, but a mismatched binding throws out of Install.
            StompTowerTargeting.Install();
            UnitFormationRoyale.Install(harmony);
            SpawnLocomotionRoyale.Install(harmony);
            SlingshotVolleyTiming.InstallAnimation(harmony);
            SlingshotLoadedProjectileVisual.Install(harmony);
        }
        internal static void Release()
        {
            // Unregistering uses the same full-name keys as Register, and must run before
            // s_catalog is cleared because the method is looked up from it.
            MethodInfo unregister = AccessTools.Method(s_catalog, "Unregister");
            unregister?.Invoke(null, new object[] { typeof(BuildingMovement).FullName });
            unregister?.Invoke(null, new object[] { typeof(BuildingsOnlyTargeting).FullName });
            s_catalog = null;
            s_enabled = null;
            s_guard = null;
            s_loaded = null;
            s_distance = null;
        }
        private static MethodInfo Find(Assembly assembly, string type, string name)
        {
            // Tracing types are looked up inside this fixed namespace.
            return AccessTools.Method(assembly?.GetType("Tabs.PersistentHealth.Mod." + type), name);
        }
    }

    /// <summary>
    /// Prepare returns false when SpawnLocomotionRuntime.Arm cannot be found, so Harmony skips this
    /// patch instead of failing; TargetMethod then supplies that same method.
    /// </summary>
    [HarmonyPatch]
    internal static class ArenaStationaryStartupPatch
    {
        private static MethodBase Find()
        {
            return AccessTools.Method(ArenaBetterTracing.Type("SpawnLocomotionRuntime"), "Arm");
        }
        private static bool Prepare() { return Find() != null; }
        private static MethodBase TargetMethod() { return Find(); }
        private static bool Prefix(Unit unit)
        {
            // Returning false skips Arm entirely for stationary units.
            return !BuildingKinds.Stationary(unit);
        }
    }

    [HarmonyPatch(typeof(BuildingTargeting), "Distance")]
    internal static class ArenaBuildingSavedSearchRadiusPatch
    {
        private static void Postfix(Unit attacker, ref float __result)
        {
            // A distance the tracing side rejects for buildings-only targeting becomes positive
            // infinity, farther than any finite distance.
            if (!ArenaTracingServices.AllowsTargetDistance(attacker, typeof(BuildingsOnlyTargeting).FullName, __result)) __result = float.PositiveInfinity;
        }
    }
    [HarmonyPatch(typeof(BuildingTargeting), "Metrics")]
    internal static class ArenaBuildingSavedMetricsPatch
    {
        private static void Postfix(Unit attacker, ref TargetData __result)
        {
            // A rejected distance replaces the whole metrics result with TargetData.Null.
            if (!ArenaTracingServices.AllowsTargetDistance(attacker, typeof(BuildingsOnlyTargeting).FullName, __result.DistanceToTarget)) __result = TargetData.Null;
        }
    }

    internal static class SlingshotLoadedProjectileVisual
    {
        internal static void Apply(RangeWeapon weapon, GameObject[] stones)
        {
            // Only weapons whose WeaponItem GUID equals WeaponVolleyTiming.Slingshot go on; a
            // missing WeaponItem or Entity gives null, which fails the comparison.
            if (weapon == null || stones == null ||
                weapon.GetComponent<WeaponItem>()?.Entity?.GUID != WeaponVolleyTiming.Slingshot) return;
            ArenaTracingServices.ApplyLoadedProjectiles(weapon, stones);
        }
        internal static bool Install(Harmony harmony)
        {
            Type type = AccessTools.TypeByName("ArenaSlingshotAttack");
            // The type must come from the assembly named MelneRen; a same-named type elsewhere, or
            // none, makes Install return false without patching.
            if (type?.Assembly.GetName().Name != "MelneRen") return false;
            FieldInfo loaded = AccessTools.Field(type, "LoadedStones");
            if (loaded == null) return false;
            FieldInfo weapon = AccessTools.Field(type, "weapon");
            MethodInfo late = AccessTools.Method(type, "LateUpdate");
            // The postfix below reads weapon and LoadedStones by Harmony's triple-underscore field
            // injection, so their types and LateUpdate's shape are checked before patching.
            if (loaded.FieldType != typeof(GameObject[]) ||
                weapon?.FieldType != typeof(RangeWeapon) ||
                late?.ReturnType != typeof(void) || late.GetParameters().Length != 0)
                throw new InvalidOperationException("Slingshot loaded-projectile bindings changed.");
            harmony.Patch(late, postfix: new HarmonyMethod(
                AccessTools.Method(typeof(SlingshotLoadedProjectileVisual), "Postfix")));
            return true;
        }
        private static void Postfix(RangeWeapon ___weapon, GameObject[] ___LoadedStones)
        {
            // Runs after every LateUpdate of the slingshot attack, handing the current
            // loaded-stone objects to the tracing visual.
            Apply(___weapon, ___LoadedStones);
        }
    }

    internal static class SlingshotVolleyTiming
    {
        private static FieldInfo s_weapon;
        private static FieldInfo s_emitted;
        private static FieldInfo s_winding;

        internal static bool ShouldStagger(RangeWeapon weapon)
        {
            // A weapon without a WeaponItem entity is checked with a default DatabaseID.
            return weapon != null &&
                WeaponVolleyTiming.ShouldStagger(
                    weapon.GetComponent<WeaponItem>()?.Entity?.GUID ?? default(DatabaseID),
                    weapon.randomCooldown, weapon.numberOfObjects,
                    weapon.maxProjectilesPerFrane, weapon.delayPerSpawn);
        }
        /// <summary>
        /// Keys are held weakly, so an entry does not keep a weapon alive; the value is a component
        /// on the weapon's own GameObject.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Weapon,
            SlingshotVolleyState> States = new System.Runtime.CompilerServices.ConditionalWeakTable<
            Weapon, SlingshotVolleyState>();

        internal static bool Pending(Weapon weapon)
        {
            SlingshotVolleyState state;
            // False for null weapons and for weapons that have never started a staggered volley.
            return weapon != null && States.TryGetValue(weapon, out state) && state.Pending;
        }

        internal static System.Collections.IEnumerator Wrap(
            RangeWeapon weapon, System.Collections.IEnumerator native)
        {
            // Coroutines that should not be staggered are returned untouched.
            if (native == null || !ShouldStagger(weapon)) return native;
            return Stagger(weapon, native);
        }

        /// <summary>
        /// Snapshot of the three burst fields that Stagger overrides around each native step, so
        /// that outside that step the weapon keeps its own settings.
        /// </summary>
        private readonly struct BurstFields
        {
            private readonly int _perFrame;
            private readonly float _delay;
            private readonly bool _random;
            internal BurstFields(RangeWeapon weapon)
            {
                _perFrame = weapon.maxProjectilesPerFrane;
                _delay = weapon.delayPerSpawn;
                _random = weapon.useRandomDelay;
            }
            internal void Restore(RangeWeapon weapon)
            {
                if (weapon == null) return;
                weapon.maxProjectilesPerFrane = _perFrame;
                weapon.delayPerSpawn = _delay;
                weapon.useRandomDelay = _random;
            }
        }

        /// <summary>
        /// Being an iterator, nothing here runs until the caller's first MoveNext, so the lock
        /// check happens when the coroutine starts, not when DelayShoot is called.
        /// </summary>
        private static System.Collections.IEnumerator Stagger(
            RangeWeapon weapon, System.Collections.IEnumerator native)
        {
            // The state is created once per weapon, reusing an existing component before adding a
            // new one.
            SlingshotVolleyState state = States.GetValue(weapon, key =>
                key.GetComponent<SlingshotVolleyState>() ??
                key.gameObject.AddComponent<SlingshotVolleyState>());
            // Do not draw the next native projectile early. Leave the weapon
            // locked until its current volley has released every fly.
            if (state.Pending) { (native as IDisposable)?.Dispose(); yield break; }
            // Begin marks the weapon pending and returns a fresh generation; a later Begin or
            // OnDisable makes this generation stale and ends the loop.
            int generation = state.Begin();
            int emitted = 0;
            // The random draw feeds Gap and is renewed after each release, so each spacing uses
            // its own draw.
            float draw = UnityEngine.Random.value;
            try
            {
                // The loop also stops when Unity reports the weapon destroyed.
                while (weapon != null && state.IsCurrent(generation))
                {
                    BurstFields saved = new BurstFields(weapon);
                    bool advanced;
                    object current;
                    try
                    {
                        // These overrides are visible to the native coroutine only during its
                        // MoveNext: one projectile per frame, the computed gap as spawn delay, and
                        // no random delay.
                        weapon.maxProjectilesPerFrane = 1;
                        weapon.delayPerSpawn = WeaponVolleyTiming.Gap(
                            weapon.internalCooldown, weapon.attackSpeedM,
                            weapon.numberOfObjects, draw);
                        weapon.useRandomDelay = false;
                        advanced = native.MoveNext();
                        current = advanced ? native.Current : null;
                    }
                    finally { saved.Restore(weapon); }
                    if (!advanced) break;
                    // An actual spawn wait marks one release. The final spawn has
                    // already happened, so it should not extend the volley.
                    if (current is WaitForSeconds)
                    {
                        // With numberOfObjects 3, the first two waits each take a new draw and are
                        // yielded, while the third makes emitted 3 and is dropped; the loop then
                        // steps the native coroutine again at once.
                        if (++emitted >= weapon.numberOfObjects) continue;
                        draw = UnityEngine.Random.value;
                    }
                    // Values other than WaitForSeconds, such as frame yields, pass through without
                    // counting as a release.
                    yield return current;
                }
            }
            finally
            {
                // Complete clears Pending only for the current generation, so an older coroutine
                // finishing late cannot unlock a newer volley; disposing runs the native
                // iterator's finally blocks.
                state.Complete(generation);
                (native as IDisposable)?.Dispose();
            }
        }

        /// <summary>
        /// The three cached fields are read by ChargeProgressPostfix on each call, so the postfix
        /// is applied only after all of them pass the type checks.
        /// </summary>
        internal static bool InstallAnimation(Harmony harmony)
        {
            Type type = AccessTools.TypeByName("ArenaSlingshotAttack");
            if (type?.Assembly.GetName().Name != "MelneRen") return false;
            MethodInfo progress = AccessTools.Method(type, "ChargeProgress");
            s_weapon = AccessTools.Field(type, "weapon");
            s_emitted = AccessTools.Field(type, "emitted");
            s_winding = AccessTools.Field(type, "winding");
            if (progress?.ReturnType != typeof(float) ||
                s_weapon?.FieldType != typeof(RangeWeapon) ||
                s_emitted?.FieldType != typeof(int) || s_winding?.FieldType != typeof(bool))
                throw new InvalidOperationException("Slingshot charge-animation bindings changed.");
            harmony.Patch(progress, postfix: new HarmonyMethod(typeof(SlingshotVolleyTiming)
                .GetMethod("ChargeProgressPostfix", BindingFlags.NonPublic | BindingFlags.Static)));
            return true;
        }
        private static void ChargeProgressPostfix(
            object __instance, ref float __result)
        {
            // The private weapon, emitted and winding fields are read through reflection from the
            // patched instance on every call.
            RangeWeapon weapon = s_weapon.GetValue(__instance) as RangeWeapon;
            __result = ChargeProgress(weapon, (int)s_emitted.GetValue(__instance),
                (bool)s_winding.GetValue(__instance), __result);
        }
        internal static float ChargeProgress(RangeWeapon weapon, int emitted,
            bool winding, float original)
        {
            // The charge is held full only while a volley is pending, winding is set and at least
            // one projectile has left. For example, pending, winding and emitted 2 give 1; emitted
            // 0 keeps the original value.
            return !Pending(weapon) || !winding || emitted <= 0 ? original : 1f;
        }
    }

    /// <summary>
    /// Per-weapon volley lock. The generation counter lets only the most recent Stagger coroutine
    /// end its volley.
    /// </summary>
    internal sealed class SlingshotVolleyState : MonoBehaviour
    {
        private int _generation;
        internal bool Pending { get; private set; }
        internal int Begin() { Pending = true; return ++_generation; }
        /// <summary>
        /// A generation counts as current only while a volley is pending and no newer Begin or
        /// OnDisable has bumped the counter.
        /// </summary>
        internal bool IsCurrent(int generation) { return Pending && generation == _generation; }
        internal void Complete(int generation)
        {
            if (generation == _generation) Pending = false;
        }
        /// <summary>
        /// Disabling clears the lock and bumps the generation, so a running Stagger loop fails
        /// IsCurrent on its next step and its Complete call no longer matches.
        /// </summary>
        private void OnDisable()
        {
            Pending = false;
            _generation++;
        }
    }

    [HarmonyPatch(typeof(RangeWeapon), "DelayShoot")]
    internal static class SlingshotVolleyDelayPatch
    {
        private static void Postfix(RangeWeapon __instance,
            ref System.Collections.IEnumerator __result)
        {
            // The enumerator returned by DelayShoot is swapped for the wrapped one before the
            // caller starts it.
            __result = SlingshotVolleyTiming.Wrap(__instance, __result);
        }
    }
    [HarmonyPatch(typeof(Weapon), "IsOnCooldown")]
    internal static class SlingshotVolleyCooldownPatch
    {
        private static void Postfix(Weapon __instance, ref bool __result)
        {
            // Cooldown is only ever forced on while a volley is pending, never forced off.
            if (SlingshotVolleyTiming.Pending(__instance)) __result = true;
        }
    }
    [HarmonyPatch(typeof(RangeWeapon), "Attack")]
    internal static class SlingshotVolleyAttackPatch
    {
        /// <summary>
        /// 800 matches HarmonyLib's Priority.First, so this prefix runs ahead of normal-priority
        /// prefixes; returning false skips Attack while a volley is pending.
        /// </summary>
        [HarmonyPriority(800)]
        private static bool Prefix(RangeWeapon __instance) { return !SlingshotVolleyTiming.Pending(__instance); }
    }

    internal static class SpawnLocomotionRoyale
    {
        private static Action<object> RestoreCcd;

        /// <summary>
        /// Every condition must hold. The unit must be alive, physical, locally controlled and not
        /// a copy, rider or mount, with enabled movement and an enabled collision guard, and
        /// without building movement. Any failure lets EnsureCcd run as usual.
        /// </summary>
        internal static bool PreserveNativeCollisions(Unit unit)
        {
            return ArenaTracingServices.Enabled && unit?.data?.mainRig != null &&
                unit.api != null && !unit.data.mainRig.isKinematic &&
                !unit.dead && !unit.data.Dead && !unit.isUnitCopy &&
                !unit.IsRider && unit.api?.IsRemotelyControlled != true &&
                !unit.IsRemotelyControlled &&
                unit.GetComponent<Mount>() == null &&
                (unit.GetComponentInChildren<MovementHandler>()?.enabled ?? false) &&
                ArenaTracingServices.HasCollisionGuard(unit) &&
                !HasBuildingMovement(unit.unitBlueprint?.MovementComponents);
        }

        private static bool HasBuildingMovement(System.Collections.Generic.List<IMovementComponent> components)
        {
            // Components are matched by full type name string, and null entries are skipped.
            if (components == null) return false;
            for (int i = 0; i < components.Count; i++)
                if (components[i]?.GetType().FullName == "MelneRenLocal.BuildingMovement") return true;
            return false;
        }

        private static bool Prefix(Unit unit, object state)
        {
            // For qualifying units EnsureCcd is skipped and the state's own RestoreCcd runs
            // instead.
            if (!PreserveNativeCollisions(unit)) return true;
            RestoreCcd?.Invoke(state);
            return false;
        }

        internal static bool Install(Harmony harmony)
        {
            // The first loaded assembly named MelneRen is used; if there is none, Install returns
            // false without patching.
            Assembly arena = AppDomain.CurrentDomain.GetAssemblies()
                .FirstOrDefault(candidate => candidate.GetName().Name == "MelneRen");
            Type type = arena?.GetType("ArenaBarrierContainment", false);
            if (type == null) return false;
            MethodInfo ensure = type.GetMethod("EnsureCcd",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (ensure == null) return false;
            ParameterInfo[] args = ensure.GetParameters();
            // Harmony passes prefix arguments by parameter name, so the names unit and state are
            // checked along with the types. An optional fourth bool parameter is accepted.
            if (ensure.ReturnType != typeof(void) ||
                (args.Length != 3 && args.Length != 4) ||
                args[0].ParameterType != typeof(Unit) || args[0].Name != "unit" ||
                args[1].Name != "state" || args[2].ParameterType != typeof(Rigidbody) ||
                (args.Length == 4 && args[3].ParameterType != typeof(bool)))
                throw new InvalidOperationException(
                    "MelneRen body collision method has an unsupported signature.");
            // The state's type is taken from EnsureCcd's own parameter, and its RestoreCcd is
            // compiled into an Action<object> that casts the boxed state back before calling.
            Type stateType = args[1].ParameterType;
            MethodInfo restore = stateType.GetMethod("RestoreCcd",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (restore?.ReturnType != typeof(void) || restore.GetParameters().Length != 0)
                throw new InvalidOperationException(
                    "MelneRen owned body collision restoration has an unsupported signature.");
            ParameterExpression state = Expression.Parameter(typeof(object), "state");
            RestoreCcd = Expression.Lambda<Action<object>>(Expression.Call(
                Expression.Convert(state, stateType), restore), state).Compile();
            harmony.Patch(ensure, prefix: new HarmonyMethod(
                AccessTools.Method(typeof(SpawnLocomotionRoyale), "Prefix")));
            return true;
        }
    }

    /// <summary>
    /// Lets one stomp ability pass its target-health check against a MelneRen tower by swapping its
    /// 3000 health cap for infinity.
    /// </summary>
    internal static class StompTowerTargeting
    {
        /// <summary>
        /// Compared with the ability's GUID m_ID, together with m_modID -1.
        /// </summary>
        internal const int AbilityId = 1517213091;
        /// <summary>
        /// Only conditions whose value is exactly this number are rewritten.
        /// </summary>
        internal const float NativeHealthCap = 3000f;

        /// <summary>
        /// Checks the tower type's Ready, Destroyed and CanBeAttackedBy members once and compiles
        /// them into a single Attackable delegate.
        /// </summary>
        internal sealed class TowerBinding
        {
            internal readonly Type Type;
            internal readonly Func<bool> Active;
            internal readonly Func<Component, Unit, bool> Attackable;

            internal TowerBinding(Type type, Func<bool> active)
            {
                Type = type;
                Active = active;
                MethodInfo can = type.GetMethod("CanBeAttackedBy", new[] { typeof(Unit) });
                PropertyInfo readyProperty = type.GetProperty("Ready");
                PropertyInfo destroyedProperty = type.GetProperty("Destroyed");
                MethodInfo ready = readyProperty?.GetGetMethod();
                MethodInfo destroyed = destroyedProperty?.GetGetMethod();
                // The type must be a Component and all three members instance bool members;
                // otherwise construction throws.
                if (!typeof(Component).IsAssignableFrom(type) ||
                    can?.ReturnType != typeof(bool) || ready?.ReturnType != typeof(bool) ||
                    destroyed?.ReturnType != typeof(bool) || ready.IsStatic ||
                    destroyed.IsStatic || can.IsStatic || active == null)
                    throw new InvalidOperationException(
                        "MelneRen tower targeting bindings changed.");
                ParameterExpression sourceTower = Expression.Parameter(typeof(Component), "tower");
                ParameterExpression sourceAttacker = Expression.Parameter(typeof(Unit), "attacker");
                UnaryExpression tower = Expression.Convert(sourceTower, type);
                // Built with AndAlso, so Destroyed and CanBeAttackedBy are evaluated only after
                // Ready is true.
                Expression ok = Expression.AndAlso(Expression.Call(tower, ready),
                    Expression.AndAlso(Expression.Not(Expression.Call(tower, destroyed)),
                    Expression.Call(tower, can, sourceAttacker)));
                Attackable = Expression.Lambda<Func<Component, Unit, bool>>(
                    ok, sourceTower, sourceAttacker).Compile();
            }
        }

        private static TowerBinding s_tower;

        internal static bool Install()
        {
            Type type = AccessTools.TypeByName("ArenaTower");
            if (type?.Assembly.GetName().Name != "MelneRen") return false;
            // Passing true makes GetType throw if the MelneRen type is absent from that assembly.
            Type mode = type.Assembly.GetType("MelneRen", true);
            FieldInfo selected = AccessTools.Field(mode, "Selected");
            if (selected?.FieldType != typeof(bool) || !selected.IsStatic)
                throw new InvalidOperationException("MelneRen mode selection binding changed.");
            // The compiled delegate reads the static Selected field on each call, so the current
            // mode selection is always used.
            s_tower = new TowerBinding(type, Expression.Lambda<Func<bool>>(
                Expression.Field(null, selected)).Compile());
            return true;
        }
        /// <summary>
        /// One copy per original condition, weakly keyed, so repeated checks reuse the same copy.
        /// </summary>
        private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<EventCondition, EventCondition> TowerConditions =
            new System.Runtime.CompilerServices.ConditionalWeakTable<EventCondition, EventCondition>();
        /// <summary>
        /// MemberwiseClone is protected and is reached by reflection to make a shallow copy.
        /// </summary>
        private static readonly MethodInfo Clone = typeof(object).GetMethod(
            "MemberwiseClone", BindingFlags.Instance | BindingFlags.NonPublic);

        private static EventCondition CopyForTower(EventCondition condition)
        {
            EventCondition copy = (EventCondition)Clone.Invoke(condition, null);
            copy.value = float.PositiveInfinity;
            return copy;
        }

        internal static EventCondition ForTarget(ConditionalEvent ability, EventCondition condition)
        {
            // Any check that fails returns the original condition unchanged.
            if (condition == null ||
                condition.conditionType != EventCondition.ConditionType.TargetHealth ||
                condition.valueType != EventCondition.ValueType.Value ||
                condition.value != NativeHealthCap ||
                s_tower == null || !s_tower.Active() ||
                ability == null)
                return condition;
            DataHandler data = ability.data;
            if (data?.unit == null || data.targetData == null || data.targetData.Dead)
                return condition;
            // Missing ability or entity components give a default DatabaseID, which the next check
            // rejects unless default holds exactly m_modID -1 and m_ID AbilityId.
            DatabaseID ability_id = ability.gameObject
                .GetComponent<Landfall.TABS.UnitEditor.SpecialAbility>()?.Entity?.GUID ?? default(DatabaseID);
            if (ability_id.m_modID != -1 || ability_id.m_ID != AbilityId)
                return condition;
            // The tower component may sit on the target or any of its parents.
            Component tower = data.targetData.GetComponentInParent(s_tower.Type);
            if (tower == null || !s_tower.Attackable(tower, data.unit))
                return condition;
            // For example, a TargetHealth condition with value 3000, the mode selected and an
            // attackable tower above a living target yields the cached copy with value infinity.
            EventCondition copy = TowerConditions.GetValue(condition, CopyForTower);
            // The cached copy keeps the field values it had when it was made, so
            // ignoreInPossession is copied from the original again on every call.
            copy.ignoreInPossession = condition.ignoreInPossession;
            return copy;
        }
    }

    [HarmonyPatch(typeof(ConditionalEvent), "CheckCondition")]
    internal static class StompTowerHealthConditionPatch
    {
        /// <summary>
        /// Priority.Last runs this prefix after the others, and the ref argument replaces the
        /// condition that CheckCondition evaluates.
        /// </summary>
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(ConditionalEvent __instance, ref EventCondition condition)
        {
            condition = StompTowerTargeting.ForTarget(__instance, condition);
        }
    }
}
