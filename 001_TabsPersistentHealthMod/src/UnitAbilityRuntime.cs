/*
 * Applies per-slot edited ability values to unit ability objects, both when a blueprint spawns a
 * unit and when the unit editor respawns props, and keeps those values in effect for objects that
 * live abilities spawn later. AbilityRuntimeState sits on each ability instance: it records
 * authored parameter values, clones referenced assets so edits land on private copies, writes the
 * slot settings, and undoes all of this before each reapply. The spawn patches save
 * UnitAbilityRuntime.CurrentSpawn, set it for the duration of the original call, and put the saved
 * value back, so nested spawns stack correctly. Several transpilers replace fixed float constants
 * in game methods with calls to UnitAbilityRuntime.Number, passing the instance, a member name and
 * the original constant as its fallback.
 */
using System.Runtime.CompilerServices;
using System.Collections.Generic;
using System.Linq;
using System;
using System.Collections;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using Landfall.TABS.Modding;
using TFBGames;
using GamepadUI;
using GamepadInput;
using GamepadUI.DynamicGrid;
using GamepadUI.StateManager;
using GamepadUI.StateManager.Core;

namespace Tabs.PersistentHealth.Mod;

/// <summary>
/// Per-instance state for one ability object. Apply may run many times on the same prop, so each
/// pass begins by restoring the previous one.
/// </summary>
internal sealed class AbilityRuntimeState : MonoBehaviour
{
    /// <summary>
    /// References that were rebound to clones, kept so Restore can point each one back at its
    /// original asset.
    /// </summary>
    readonly List<UnitWeaponCatalog.AssetReference> _references = new List<UnitWeaponCatalog.AssetReference>();
    /// <summary>
    /// Hidden, inactive container for the clones. It is created lazily on the first clone and
    /// destroyed by Restore and OnDestroy.
    /// </summary>
    GameObject _owned;
    List<WeaponParameter> _parameters;
    /// <summary>
    /// Authored values index-aligned with _parameters. Restore writes them back by position.
    /// </summary>
    List<WeaponSettingValue> _original;
    AbilityValueSource _source;
    /// <summary>
    /// Set by both ApplyPreset and Apply before any other work.
    /// </summary>
    internal bool Ready;

    /// <summary>
    /// Used when a value source already exists. Only referenced assets are cloned and configured.
    /// Nothing is scanned, written or restored here.
    /// </summary>
    internal void ApplyPreset(AbilityValueSource source)
    {
        Ready = true;
        _source = source;
        PrepareReferences(gameObject, "a", source.Settings(), 0);
    }

    internal void Apply(WeaponSlotSettings settings, GameObject prefab)
    {
        Ready = true;
        // Undo the previous pass first so that clones and values do not stack. Start multipliers
        // are skipped here because they run again at the end of Apply.
        Restore(false);
        // The snapshot is taken only on the first Apply, so later passes keep the authored values
        // rather than values this code already wrote.
        if (_parameters == null)
        {
            _parameters = UnitAbilityCatalog.Scan(gameObject, "a");
            // Originals come from the prefab, so an instance that was already modified is not
            // recorded as authored. A key missing from the prefab falls back to the instance's
            // current value.
            var authored = UnitAbilityCatalog.Scan(prefab, "a")
                .ToDictionary(parameter => parameter.Key, parameter => parameter.Value());
            _original = _parameters.Select(parameter => authored.TryGetValue(parameter.Key, out var value) ? value : parameter.Value()).ToList();
        }
        // Reuses the cached source, then an existing component, and only otherwise adds a new one.
        _source ??= GetComponent<AbilityValueSource>() ?? gameObject.AddComponent<AbilityValueSource>();
        _source.Configure(settings, "a");
        EffectRadiusVisuals.Configure(gameObject, settings, "a");
        // Referenced assets are cloned and rebound before the slot values are written to this
        // object's own parameters.
        PrepareReferences(gameObject, "a", settings, 0);
        UnitWeaponRuntime.ApplyValues(_parameters, settings);
        ApplyStartMultipliers();
    }

    /// <summary>
    /// Sets baselines and scales after values are written. Each DelayEvent's private originalDelay
    /// is copied from its current delay, so an edited delay becomes the baseline.
    /// </summary>
    internal void ApplyStartMultipliers()
    {
        foreach (var delay in GetComponentsInChildren<DelayEvent>(true))
        {
            AccessTools.Field(typeof(DelayEvent), "originalDelay").SetValue(delay, delay.delay);
        }
        foreach (var projectile in GetComponentsInChildren<ProjectileHit>(true))
        {
            // Projectiles whose hitEffects field is null are left unscaled.
            if (AccessTools.Field(typeof(ProjectileHit), "hitEffects").GetValue(projectile) == null) continue;
            Level level = projectile.GetComponentInParent<Level>();
            // Force is multiplied by 3 times the square of the parent level, or by 3 with no
            // Level. For example, level 2 gives 3 × 4, a factor of 12.
            projectile.force *= 3f * (level != null ? Mathf.Pow(level.level, 2f) : 1f);
        }
        foreach (var explosion in GetComponentsInChildren<Explosion>(true))
        {
            // Only explosions already marked inited are scaled, and only by the parent Level's
            // levelMultiplier.
            if (!(bool)AccessTools.Field(typeof(Explosion), "inited").GetValue(explosion)) continue;
            Level level = explosion.GetComponentInParent<Level>();
            if (level != null)
            {
                explosion.damage *= level.levelMultiplier;
                explosion.force *= level.levelMultiplier;
            }
        }
    }

    // Clones assets referenced by the ability object and rebinds the ability to
    // the clone. Nested assets are copied as well, so edits cascade below the
    // replaced clone.
    void PrepareReferences(GameObject root, string prefix, WeaponSlotSettings settings, int depth)
    {
        // Recursion stops after depths 0, 1 and 2, so nested references are cloned at most three
        // levels deep.
        if (depth >= 3) return;
        foreach (var reference in UnitAbilityCatalog.References(root, prefix).ToArray())
        {
            // A reference with key K is cloned only if some setting key begins with K followed by
            // a colon. References that no setting targets keep the shared asset.
            if (!settings.values.Any(value => value.key.StartsWith(reference.Key + ":", StringComparison.Ordinal))) continue;
            // Projectile prefabs are not cloned here. The projectile spawn patch below instead
            // passes each spawned projectile to ApplySpawn.
            if (reference.Asset.GetComponent<Projectile>() != null || reference.Asset.GetComponent<PooledProjectile>() != null) continue;
            if (_owned == null)
            {
                // HideAndDontSave keeps the container out of the hierarchy view and out of saves.
                // Keeping it inactive and parented to the ability means parked clones do not run,
                // and the container follows the ability.
                _owned = new GameObject("BetterTracingAbilityTemplates") { hideFlags = HideFlags.HideAndDontSave };
                _owned.SetActive(false);
                _owned.transform.SetParent(transform, false);
                _owned.AddComponent<AbilityTemplateMarker>();
            }
            // The clone sits under the inactive container. SetActive(true) sets its own flag, but
            // it stays inactive in the hierarchy, so copies made from it start active.
            GameObject clone = Instantiate(reference.Asset, _owned.transform);
            clone.SetActive(true);
            // The reference is recorded before Replace, so Restore can rebind it even if later
            // steps fail.
            _references.Add(reference);
            reference.Replace(clone);
            (clone.GetComponent<AbilityValueSource>() ?? clone.AddComponent<AbilityValueSource>()).Configure(settings, reference.Key);
            // Nested references on the clone use this reference's key as their prefix, so their
            // setting keys chain beneath it.
            PrepareReferences(clone, reference.Key, settings, depth + 1);
            // Direct visual, value and variant writes happen only when the source asset carried no
            // AbilityValueSource of its own.
            if (reference.Asset.GetComponent<AbilityValueSource>() == null)
            {
                EffectRadiusVisuals.Configure(clone, settings, reference.Key);
                UnitWeaponRuntime.ApplyValues(UnitAbilityCatalog.Scan(clone, reference.Key), settings);
                WeaponRuntimeState.TagEffectVariants(clone, reference.Key, settings);
            }
        }
    }

    // Reapplying to a persistent prop must restore object references and authored
    // default values before any per-slot scan, otherwise repeated editor passes
    // could compound multipliers or keep referencing a destroyed clone.
    internal void Restore(bool startMultipliers = true)
    {
        // Order matters: references are rebound to real assets before the clone container is
        // destroyed, so nothing is left pointing at clones.
        EffectRadiusVisuals.Reset(gameObject);
        foreach (var reference in _references)
        {
            // A destroyed original asset compares equal to null in Unity and is not rebound.
            if (reference.Asset != null) reference.Replace(reference.Asset);
        }
        _references.Clear();
        if (_owned != null)
        {
            _owned.SetActive(false);
            // Destroy is deferred to the end of the frame, and _owned is cleared at once so the
            // next PrepareReferences creates a fresh container.
            Destroy(_owned);
            _owned = null;
        }
        // Dropping the source's keys and numbers clears its configured values until Configure runs
        // again.
        if (_source != null) { _source.keys = null; _source.numbers = null; }
        if (_parameters != null)
        {
            // Parameters with no Write delegate are skipped.
            for (var i = 0; i < _parameters.Count; i++) _parameters[i].Write?.Invoke(_original[i].number);
        }
        if (_parameters != null && startMultipliers) ApplyStartMultipliers();
    }

    /// <summary>
    /// The clone container is parented to this object but hidden, so it is destroyed explicitly
    /// here.
    /// </summary>
    void OnDestroy()
    {
        if (_owned != null) Destroy(_owned);
    }
}

/// <summary>
/// Filters which base unit assets are offered and merges them into an existing list.
/// </summary>
internal static class UnitBaseCatalog
{
    /// <summary>
    /// A base counts as mod-provided when its database ID has a positive mod ID.
    /// </summary>
    internal static bool IsModBase(GameObject asset) =>
        asset != null && UnitRiderCatalog.Id(asset).m_modID > 0;

    internal static IEnumerable<GameObject> Offered(IEnumerable<GameObject> assets) =>
        (assets ?? Array.Empty<GameObject>()).Where(asset => asset != null && !IsModBase(asset));

    /// <summary>
    /// Returns offered assets that are not already present, either as the same object or by ID. An
    /// ID of zero is never treated as a match, and assets with ID zero are not offered.
    /// </summary>
    internal static GameObject[] Missing(IEnumerable<GameObject> existing, IEnumerable<GameObject> offered)
    {
        HashSet<GameObject> assets = new HashSet<GameObject>();
        HashSet<DatabaseID> ids = new HashSet<DatabaseID>();
        foreach (GameObject asset in existing ?? Array.Empty<GameObject>())
        {
            if (asset == null) continue;
            assets.Add(asset);
            DatabaseID id = UnitRiderCatalog.Id(asset);
            if (id.m_ID != 0) ids.Add(id);
        }
        List<GameObject> missing = new List<GameObject>();
        foreach (GameObject asset in offered ?? Array.Empty<GameObject>())
        {
            DatabaseID id = UnitRiderCatalog.Id(asset);
            if (asset == null || id.m_ID == 0) continue;
            // Short-circuit: an asset already in the set is not added to ids. Duplicate offered
            // entries keep only the first. For example, two offered assets with the same ID yield
            // just the earlier one.
            if (assets.Add(asset) && ids.Add(id)) missing.Add(asset);
        }
        return missing.ToArray();
    }
}

[HarmonyPatch(typeof(Landfall.TABS.UnitBlueprint), nameof(Landfall.TABS.UnitBlueprint.TrySpawnAdditionalObjects))]
internal static class AbilityBlueprintSpawnPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Prefix(Landfall.TABS.Unit unitToSpawn, out int __state) { __state = unitToSpawn.transform.childCount; }

    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(Landfall.TABS.UnitBlueprint __instance, Landfall.TABS.Unit unitToSpawn, int __state)
    {
        UnitAbilitySettings settings = UnitAbilityData.Get(__instance);
        // Nothing is done when the blueprint has no settings or no values.
        if (settings?.HasValues != true) return;
        int child = __state;
        GameObject[] assets = __instance.objectsToSpawnAsChildren ?? Array.Empty<GameObject>();
        // New children are matched to objectsToSpawnAsChildren in order, and null slots consume no
        // child. For example, with 4 children before and assets [A, null, B], children 4 and 5 map
        // to slots 0 and 2.
        for (int slot = 0; slot < assets.Length && child < unitToSpawn.transform.childCount; slot++)
        {
            if (assets[slot] == null) continue;
            GameObject instance = unitToSpawn.transform.GetChild(child++).gameObject;
            var slotSettings = settings.At(slot, UnitAbilityData.Id(assets[slot]));
            // Values apply only when the spawned child has the same ID as the slot's asset. A
            // mismatch leaves that child untouched, but it still consumes its index.
            if (UnitAbilityData.Id(instance) == UnitAbilityData.Id(assets[slot]))
                UnitAbilityRuntime.Apply(instance, slotSettings, assets[slot]);
        }
    }
}

[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.RespawnProps))]
internal static class AbilityEditorRespawnPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitEditorManager __instance)
    {
        var abilities = UnitAbilityRuntime.Equipped(__instance);
        UnitAbilitySettings settings = UnitAbilityData.ForEditor(__instance);
        for (int i = 0; i < abilities.Count; i++)
            UnitAbilityRuntime.Apply(abilities[i].spawnedProp?.gameObject, settings.At(i, UnitAbilityData.Id(abilities[i].prop.gameObject)), abilities[i].prop.gameObject);
    }
}
[HarmonyPatch(typeof(UnitEditorManager), nameof(UnitEditorManager.RemoveAbility))]
internal static class AbilityEditorRemovePatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Prefix(UnitEditorManager __instance, UnitEditorManager.EquipedSpecialAbility equipedSpecialAbility)
    {
        int index = UnitAbilityRuntime.Equipped(__instance).IndexOf(equipedSpecialAbility);
        UnitAbilitySettings settings = UnitAbilityData.ForEditor(__instance);
        if (index >= 0 && index < settings.slots.Count) settings.slots.RemoveAt(index);
    }
}

// Ability slots use the native second tab (Stats) instead of duplicating the
// game's visual controls.
[HarmonyPatch(typeof(UnitEditorEquipedClothing), nameof(UnitEditorEquipedClothing.IsTabValid))]
internal static class AbilityStatsTabPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitEditorEquipedClothing __instance, int index, ref bool __result)
    {
        // Tab 1 is reported valid whenever the component wraps a special ability, whatever the
        // game decided.
        if (index == 1 && AccessTools.Field(typeof(UnitEditorEquipedClothing), "wrapper").GetValue(__instance) is UnitEditorManager.EquipedSpecialAbility) __result = true;
    }
}
[HarmonyPatch(typeof(TabbedUIComponent), nameof(TabbedUIComponent.Start))]
internal static class AbilityStatsInitialTabPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(TabbedUIComponent __instance)
    {
        var component = __instance as UnitEditorEquipedClothing;
        // Ability wrappers open directly on tab 1 when the component starts.
        if (component is not null && AccessTools.Field(typeof(UnitEditorEquipedClothing), "wrapper").GetValue(component) is UnitEditorManager.EquipedSpecialAbility) component.SwitchTab(1, true, true);
    }
}

// Dynamic spawns executed while an ability is live retain mod values.
[HarmonyPatch]
internal static class AbilitySpawnContextPatch
{
    /// <summary>
    /// Targets MoveNext of the nested type whose name starts with &lt;SpawnUnit&gt;, so every
    /// resumption of that coroutine runs inside a spawn context. First throws if no such type
    /// exists.
    /// </summary>
    static MethodBase TargetMethod() => typeof(SpawnObject).GetNestedTypes(BindingFlags.NonPublic)
        .Where(type => type.Name.StartsWith("<SpawnUnit>", StringComparison.Ordinal))
        .Select(type => AccessTools.Method(type, "MoveNext")).First();
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Prefix(object __instance, out UnitAbilityRuntime.SpawnContext __state) { __state = UnitAbilityRuntime.CurrentSpawn;
        // The context is built from the enclosing SpawnObject, read through the <>4__this field,
        // and its objectToSpawn member.
        UnitAbilityRuntime.CurrentSpawn = UnitAbilityRuntime.Context(AccessTools.Field(__instance.GetType(), "<>4__this").GetValue(__instance) as SpawnObject, "objectToSpawn"); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitAbilityRuntime.SpawnContext __state) { UnitAbilityRuntime.CurrentSpawn = __state; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Exception Finalizer(Exception __exception, UnitAbilityRuntime.SpawnContext __state) { UnitAbilityRuntime.CurrentSpawn = __state; return __exception; }
    /// <summary>
    /// Instantiate calls inside the method are rerouted through ReplaceInstantiate, which reads
    /// CurrentSpawn.
    /// </summary>
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => UnitAbilityRuntime.ReplaceInstantiate(instructions);
}
[HarmonyPatch(typeof(SpookySwords), nameof(SpookySwords.CreateNewSword))]
internal static class AbilitySwordSpawnPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Prefix(SpookySwords __instance, out UnitAbilityRuntime.SpawnContext __state) { __state = UnitAbilityRuntime.CurrentSpawn;
        // Same save, set and restore pattern as above, using the sword's sourceSword member as the
        // context.
        UnitAbilityRuntime.CurrentSpawn = UnitAbilityRuntime.Context(__instance, "sourceSword"); }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(UnitAbilityRuntime.SpawnContext __state) { UnitAbilityRuntime.CurrentSpawn = __state; }
    [MethodImpl(MethodImplOptions.NoInlining)]
    static Exception Finalizer(Exception __exception, UnitAbilityRuntime.SpawnContext __state) { UnitAbilityRuntime.CurrentSpawn = __state; return __exception; }
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions) => UnitAbilityRuntime.ReplaceInstantiate(instructions);
}
/// <summary>
/// The full parameter list picks one SpawnProjectile overload, in which the Projectile argument is
/// an out parameter.
/// </summary>
[HarmonyPatch(typeof(ProjectilesSpawnManager), nameof(ProjectilesSpawnManager.SpawnProjectile),
    new[] { typeof(GameObject), typeof(Vector3), typeof(Quaternion), typeof(Landfall.TABS.Unit), typeof(byte), typeof(Vector3), typeof(Vector3), typeof(Rigidbody), typeof(Vector3), typeof(Projectile), typeof(bool), typeof(byte?) },
    new[] { ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Normal, ArgumentType.Out, ArgumentType.Normal, ArgumentType.Normal })]
internal static class AbilityProjectileSpawnPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(GameObject prefab, GameObject __result) { UnitAbilityRuntime.ApplySpawn(__result, prefab); }
}

// The weapon's copy component takes its duration and trigger chance from the
// ability's edited values.
[HarmonyPatch(typeof(AddMeleeCopy), nameof(AddMeleeCopy.AddCopyAbilityToWeapon))]
internal static class AbilityCopySettingsPatch
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    static void Postfix(AddMeleeCopy __instance, Weapon weapon)
    {
        MeleeWeaponCopySelf copy = weapon.GetComponent<MeleeWeaponCopySelf>();
        if (copy == null) return;
        copy.copyDuration = UnitAbilityRuntime.Number(__instance, nameof(copy.copyDuration), copy.copyDuration);
        copy.copyTriggerChance = UnitAbilityRuntime.Number(__instance, nameof(copy.copyTriggerChance), copy.copyTriggerChance);
    }
}
[HarmonyPatch(typeof(AssassinPoofEffect), "Update")]
internal static class AbilityNativePoofTimingPatch
{
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            // Every 1f constant in Update becomes Number(this, "activationDelay", 1f). With no
            // edited value, the delay stays at 1.
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && Equals(instruction.operand, 1f))
            {
                var original = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                // Labels move to the inserted Ldarg_0, so branches that targeted the constant now
                // land at the start of the new sequence.
                original.labels.AddRange(instruction.labels);
                instruction.labels.Clear();
                yield return original;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldstr, "activationDelay");
                yield return instruction;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(UnitAbilityRuntime), nameof(UnitAbilityRuntime.Number)));
            }
            else yield return instruction;
        }
    }
}

[HarmonyPatch]
internal static class AbilityReaperControlsPatch
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        yield return AccessTools.Method(typeof(ReaperWings), nameof(ReaperWings.CheckAttack));
        yield return AccessTools.Method(typeof(ReaperWings), nameof(ReaperWings.Hold));
    }

    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
    {
        foreach (CodeInstruction instruction in instructions)
        {
            // In Hold, 1000 maps to grabDamage. In CheckAttack, 5 maps to grabRange, 250 to
            // targetHealthLimit and 10 to armCooldown. Every matching constant in these methods is
            // replaced, and other constants are kept.
            string member = instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4
                ? __originalMethod.Name == nameof(ReaperWings.Hold)
                    ? (Equals(instruction.operand, 1000f) ? "grabDamage" : null)
                    : Equals(instruction.operand, 5f) ? "grabRange"
                    : Equals(instruction.operand, 250f) ? "targetHealthLimit"
                    : Equals(instruction.operand, 10f) ? "armCooldown" : null
                : null;
            if (member == null) { yield return instruction; continue; }
            var original = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
            original.labels.AddRange(instruction.labels);
            instruction.labels.Clear();
            yield return original;
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Ldstr, member);
            yield return instruction;
            yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(UnitAbilityRuntime), nameof(UnitAbilityRuntime.Number)));
        }
    }
}

// FearEffect's Update uses a fixed seven seconds; the editable duration defaults
// to half of that and is doubled here.
[HarmonyPatch(typeof(FearEffect), "Update")]
internal static class AbilityFearDurationPatch
{
    /// <summary>
    /// With no edited value this gives 3.5 × 2 = 7, the original duration. An edited 5 gives 10
    /// seconds.
    /// </summary>
    internal static float Duration(FearEffect effect) => UnitAbilityRuntime.Number(effect, "fearDuration", 3.5f) * 2f;
    static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        foreach (CodeInstruction instruction in instructions)
            if (instruction.opcode == System.Reflection.Emit.OpCodes.Ldc_R4 && Equals(instruction.operand, 7f))
            {
                // The 7f constant is dropped and replaced by Ldarg_0 and a call to Duration, which
                // carries the constant's labels.
                var original = new CodeInstruction(System.Reflection.Emit.OpCodes.Ldarg_0);
                original.labels.AddRange(instruction.labels);
                yield return original;
                yield return new CodeInstruction(System.Reflection.Emit.OpCodes.Call, AccessTools.Method(typeof(AbilityFearDurationPatch), nameof(AbilityFearDurationPatch.Duration)));
            }
            else yield return instruction;
    }
}
