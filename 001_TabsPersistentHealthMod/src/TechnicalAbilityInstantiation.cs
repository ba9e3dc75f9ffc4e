/*
 * Swaps selected ability prefabs for per-unit configured copies at the moment they are
 * instantiated. Harmony prefixes on unit spawning and on the unit editor push a thread-static
 * Scope that holds the unit's ability settings and a slot counter. Transpilers reroute the game's
 * GameObject Instantiate calls to Instantiate here, which advances that counter once per spawned
 * object and picks the matching slot settings. Postfixes and finalizers pop the scope again. A
 * configured copy can start inactive; a TechnicalAbilityActivation then switches it on after a
 * battle-time delay.
 */
#nullable disable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Replaces selected ability prefabs before they are spawned. The copy is configured under a temporary
    /// inactive host, so the global prefab stays default.
    /// </summary>
    internal static class TechnicalAbilityInstantiation
    {
        /// <summary>
        /// Innermost open scope on this thread; earlier scopes stay reachable through Previous, so
        /// nested Begin/End calls behave like a stack.
        /// </summary>
        [ThreadStatic] private static Scope _current;

        /// <summary>
        /// Pushes a new scope on top of the current one and returns it; the caller must hand the
        /// same object to End.
        /// </summary>
        internal static Scope Begin(UnitAbilitySettings data, UnitEditorManager editor = null,
            int index = 0, GameObject[] assets = null)
        {
            Scope scope = new Scope { Previous = _current, Data = data, Editor = editor, Index = index, Assets = assets };
            _current = scope;
            return scope;
        }

        /// <summary>
        /// Returns null, so no new scope, when the innermost scope already belongs to this editor,
        /// for example inside RespawnProps; spawning then keeps counting with the outer scope.
        /// Otherwise the counter starts at the number of already equipped abilities, so the new
        /// ability maps to the next slot.
        /// </summary>
        internal static Scope BeginEditor(UnitEditorManager manager)
        {
            return _current?.Editor == manager ? null : Begin(UnitAbilityData.ForEditor(manager), manager,
                UnitAbilityRuntime.Equipped(manager).Count);
        }

        /// <summary>
        /// Pops only when the scope is still the innermost one and has not ended, so a null scope
        /// or a second End for the same scope (postfix, then finalizer) does nothing.
        /// </summary>
        internal static void End(Scope scope)
        {
            if (scope == null || scope.Ended || _current != scope) return;
            scope.Ended = true;
            _current = scope.Previous;
        }

        internal static GameObject Instantiate(GameObject prefab, Vector3 position, Quaternion rotation,
            Transform parent)
        {
            Scope scope = _current;
            if (scope?.Assets != null)
            {
                while (scope.Index < scope.Assets.Length && scope.Assets[scope.Index] == null) scope.Index++;
            }
            WeaponSlotSettings slot = scope?.Data?.At(scope.Index, UnitAbilityData.Id(prefab));
            if (scope != null) scope.Index++;
            return slot?.HasValues == true && TechnicalAbilityStats.IsAbility(prefab)
                ? Configured(prefab, slot, position, rotation, parent)
                : UnityEngine.Object.Instantiate(prefab, position, rotation, parent);
        }

        /// <summary>
        /// Builds a configured clone under a throwaway host and returns a second clone of it at the
        /// requested position and parent.
        /// </summary>
        internal static GameObject Configured(GameObject prefab, WeaponSlotSettings settings, Vector3 position,
            Quaternion rotation, Transform parent)
        {
            GameObject template = new GameObject("BetterTracingTechnicalAbilityTemplate")
            { hideFlags = HideFlags.HideAndDontSave };
            // The host is inactive, so the staging copy's components do not wake up before Apply
            // has written the settings into it.
            template.SetActive(false);
            try
            {
                GameObject copy = UnityEngine.Object.Instantiate(prefab, template.transform);
                UnitAbilityRuntime.Apply(copy, settings, prefab);
                WeaponSlotSettings runtimeSettings = copy.GetComponent<AbilityValueSource>()?.Settings();
                bool enabled = Number(runtimeSettings, "a:ti/enabled", 1f) != 0f;
                float health = Number(runtimeSettings, "a:ti/activationDelay", 0f);
                if (!enabled)
                {
                    // A disabled ability drops the TI components that destroy its model and particles.
                    foreach (Component component in copy.GetComponentsInChildren<Component>(true)
                        .Where(c => TechnicalAbilityStats.IsTechnical(c)
                            && (c.GetType().Name == "DestroyAbilitiesModelBehaviour"
                                || c.GetType().Name == "DestroyAbilitiesParticlesBehaviour")).ToArray())
                        UnityEngine.Object.DestroyImmediate(component);
                }
                // Instantiate carries this active flag over to the instance, so a disabled or
                // delayed ability spawns inactive.
                copy.SetActive(enabled && health <= 0f);
                GameObject instance = UnityEngine.Object.Instantiate(copy, position, rotation, parent);
                // When there is a delay but no parent, nothing is added and the instance stays
                // inactive.
                if (enabled && health > 0f && parent != null)
                    parent.gameObject.AddComponent<TechnicalAbilityActivation>().Configure(instance, health);
                // The finally clause destroys the host together with the staging copy; the
                // returned instance is a separate object.
                return instance;
            }
            finally { UnityEngine.Object.Destroy(template); }
        }

        /// <summary>
        /// Uses the last entry with a matching key, so later values override earlier ones. Missing
        /// or non-finite numbers give the fallback.
        /// </summary>
        private static float Number(WeaponSlotSettings slot, string key, float fallback)
        {
            var entry = slot?.values?.LastOrDefault(v => v?.key == key);
            return entry != null && FormationMember.Finite(entry.number) ? entry.number : fallback;
        }

        /// <summary>
        /// Matches only the generic Instantiate&lt;GameObject&gt;(GameObject, Vector3, Quaternion,
        /// Transform) overload; other overloads pass through unchanged.
        /// </summary>
        internal static IEnumerable<CodeInstruction> ReplaceInstantiate(
            IEnumerable<CodeInstruction> instructions)
        {
            foreach (CodeInstruction instruction in instructions)
            {
                if (instruction.operand is System.Reflection.MethodInfo method
                    && method.DeclaringType == typeof(UnityEngine.Object)
                    && method.Name == "Instantiate" && method.IsGenericMethod
                    && method.GetGenericArguments()[0] == typeof(GameObject)
                    && method.GetParameters().Select(p => p.ParameterType).SequenceEqual(new[]
                        { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(Transform) }))
                {
                    // The replacement is a static method, so it must be called with Call.
                    instruction.opcode = System.Reflection.Emit.OpCodes.Call;
                    instruction.operand = AccessTools.Method(typeof(TechnicalAbilityInstantiation), nameof(Instantiate),
                        new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(Transform) });
                }
                yield return instruction;
            }
        }

        /// <summary>
        /// One spawning pass: the settings to read, the editor that owns the pass if any, the
        /// optional asset array used to skip empty entries, and the running slot counter.
        /// </summary>
        internal sealed class Scope
        {
            internal Scope Previous;
            internal UnitAbilitySettings Data;
            internal UnitEditorManager Editor;
            internal GameObject[] Assets;
            internal int Index;
            internal bool Ended;
        }
    }

    /// <summary>
    /// Added to the parent object of a delayed ability; it activates the ability once the
    /// configured time has passed in battle.
    /// </summary>
    internal sealed class TechnicalAbilityActivation : MonoBehaviour
    {
        private GameObject _ability;
        private Unit _unit;
        private float _delay;
        private float _elapsed;

        internal void Configure(GameObject ability, float delay)
        {
            _ability = ability;
            _delay = delay;
            _unit = GetComponent<Unit>();
        }

        private void Update()
        {
            // If the ability is gone, the host has no Unit, or the unit is dead, the component
            // removes itself and the ability never activates.
            if (_ability == null || _unit == null || _unit.dead || _unit.data?.Dead == true)
            {
                Destroy(this);
                return;
            }
            // The delay only counts down while the battle is running.
            var state = ServiceLocator.GetService<Landfall.TABS.GameState.GameStateManager>();
            // Without a game state service the clock runs; with one, time counts only in
            // BattleState.
            bool clockStopped = state != null && state.GameState != Landfall.TABS.GameState.GameState.BattleState;
            if (clockStopped) return;
            _elapsed += Time.deltaTime;
            if (_elapsed < _delay) return;
            _ability.SetActive(true);
            Destroy(this);
        }
    }

    /// <summary>
    /// During TrySpawnAdditionalObjects, slots follow the blueprint's objectsToSpawnAsChildren
    /// array.
    /// </summary>
    [HarmonyPatch(typeof(UnitBlueprint), "TrySpawnAdditionalObjects")]
    internal static class TechnicalAbilityBlueprintInstantiatePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(UnitBlueprint __instance, out TechnicalAbilityInstantiation.Scope __state)
        {
            __state = TechnicalAbilityInstantiation.Begin(UnitAbilityData.Get(__instance),
                assets: __instance.objectsToSpawnAsChildren);
        }
        /// <summary>
        /// Postfix and Finalizer both call End; End ignores a scope that has already ended, so the
        /// scope is popped once, even after an exception.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(TechnicalAbilityInstantiation.Scope __state)
            => TechnicalAbilityInstantiation.End(__state);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Finalizer(TechnicalAbilityInstantiation.Scope __state)
            => TechnicalAbilityInstantiation.End(__state);
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => TechnicalAbilityInstantiation.ReplaceInstantiate(instructions);
    }

    /// <summary>
    /// No transpiler here: the scope only gives the nested SpawnAbility calls a shared slot counter
    /// that starts at zero.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "RespawnProps")]
    internal static class TechnicalAbilityEditorRespawnScopePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(UnitEditorManager __instance, out TechnicalAbilityInstantiation.Scope __state)
            => __state = TechnicalAbilityInstantiation.Begin(UnitAbilityData.ForEditor(__instance), __instance);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(TechnicalAbilityInstantiation.Scope __state)
            => TechnicalAbilityInstantiation.End(__state);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Finalizer(TechnicalAbilityInstantiation.Scope __state)
            => TechnicalAbilityInstantiation.End(__state);
    }

    /// <summary>
    /// Opens a scope only when SpawnAbility is called outside a RespawnProps pass for the same
    /// editor.
    /// </summary>
    [HarmonyPatch(typeof(UnitEditorManager), "SpawnAbility")]
    internal static class TechnicalAbilityEditorInstantiatePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Prefix(UnitEditorManager __instance, out TechnicalAbilityInstantiation.Scope __state)
            => __state = TechnicalAbilityInstantiation.BeginEditor(__instance);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(TechnicalAbilityInstantiation.Scope __state)
            => TechnicalAbilityInstantiation.End(__state);
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Finalizer(TechnicalAbilityInstantiation.Scope __state)
            => TechnicalAbilityInstantiation.End(__state);
        private static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
            => TechnicalAbilityInstantiation.ReplaceInstantiate(instructions);
    }
}
