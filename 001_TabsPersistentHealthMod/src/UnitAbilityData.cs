/*
 * Keeps each unit's ability settings next to its blueprint or editor, and pushes those settings
 * into live ability objects. Settings live in weak tables keyed by blueprint or editor manager, so
 * they disappear along with their owner; Set stores a clone, and only when some slot has values.
 * At runtime an AbilityValueSource on the ability object holds the keys (with the prefix removed)
 * and their numbers, and Number finds it by walking up the hierarchy. A rewrite of Instantiate
 * passes each spawned GameObject to Configure together with the thread's CurrentSpawn context, so
 * objects an ability spawns pick up the values stored under that reference's prefix.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>Ability settings of a unit, one slot per equipped ability in the order the unit lists them.</summary>
    [Serializable]
    public sealed class UnitAbilitySettings
    {
        public int version = 1;
        public List<WeaponSlotSettings> slots = new List<WeaponSlotSettings>();

        /// <summary>
        /// This is true when at least one non-null slot reports values. A null slot list, or slots
        /// that are all empty, gives false, and Set then keeps no entry.
        /// </summary>
        internal bool HasValues => slots?.Any(slot => slot?.HasValues == true) == true;

        /// <summary>The slot's settings, or null when the slot is empty or was made for another ability.</summary>
        internal WeaponSlotSettings At(int index, DatabaseID ability)
        {
            // An out-of-range index or a null list gives null instead of throwing. Matches then
            // rejects a slot recorded for a different ability, so settings left from an ability
            // that was swapped out are ignored.
            WeaponSlotSettings slot = index >= 0 && index < (slots?.Count ?? 0) ? slots[index] : null;
            return slot != null && slot.Matches(ability) ? slot : null;
        }

        /// <summary>
        /// Each slot is cloned and null slots stay null, so indices still line up with the unit's
        /// ability order. version is not copied, so the clone keeps the field's default.
        /// </summary>
        internal UnitAbilitySettings Clone() => new UnitAbilitySettings { slots = (slots ?? new List<WeaponSlotSettings>()).Select(slot => slot?.Clone()).ToList() };
    }

    internal static class UnitAbilityData
    {
        /// <summary>
        /// Keys are held weakly, so an entry lives only as long as its blueprint or editor manager
        /// and needs no explicit cleanup.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitBlueprint, UnitAbilitySettings> Blueprints = new ConditionalWeakTable<UnitBlueprint, UnitAbilitySettings>();
        private static readonly ConditionalWeakTable<UnitEditorManager, UnitAbilitySettings> Editors = new ConditionalWeakTable<UnitEditorManager, UnitAbilitySettings>();

        internal static UnitAbilitySettings Get(UnitBlueprint unit) =>
            unit != null && Blueprints.TryGetValue(unit, out UnitAbilitySettings data) ? data : null;

        /// <summary>
        /// An empty settings object is created on first use, so the editor always gets a non-null
        /// entry that it can edit in place.
        /// </summary>
        internal static UnitAbilitySettings ForEditor(UnitEditorManager manager) =>
            Editors.GetValue(manager, _ => new UnitAbilitySettings());

        internal static void Set(UnitBlueprint unit, UnitAbilitySettings data)
        {
            if (unit == null) return;
            // The table's Add rejects a key that is already present, so the old entry is removed
            // first. Null data, or data with no values, leaves the blueprint with no entry, and
            // Get then returns null.
            Blueprints.Remove(unit);
            if (data?.HasValues == true) Blueprints.Add(unit, data.Clone());
        }

        /// <summary>
        /// Copying from a source that has no settings clears the target's entry.
        /// </summary>
        internal static void Copy(UnitBlueprint unit, UnitBlueprint source) => Set(unit, Get(source));

        /// <summary>The database id of an ability prop; default when it has none.</summary>
        internal static DatabaseID Id(GameObject asset) =>
            asset == null ? default : asset.GetComponent<CharacterItem>()?.Entity?.GUID ?? default;
    }

    /// <summary>
    /// The edited values an ability object carries, keyed by component path and member without the
    /// prefix. Public arrays, so every copy the ability instantiates carries them too.
    /// </summary>
    internal sealed class AbilityValueSource : MonoBehaviour
    {
        /// <summary>
        /// This is the prefix the keys were filtered by. Settings puts it back in front of each key
        /// when it rebuilds full keys.
        /// </summary>
        public string prefix;
        public string[] keys;
        public float[] numbers;

        internal void Configure(WeaponSlotSettings settings, string prefix)
        {
            this.prefix = prefix;
            // Only keys that start with the prefix followed by a colon are kept, and that start is
            // cut off. For example, with prefix "a", the key "a:Gun/damage" is stored as
            // "Gun/damage". keys and numbers are parallel arrays of the same length.
            string start = prefix + ":";
            WeaponSettingValue[] values = (settings?.values ?? new List<WeaponSettingValue>())
                .Where(value => value?.key != null && value.key.StartsWith(start, StringComparison.Ordinal)).ToArray();
            keys = values.Select(value => value.key.Substring(start.Length)).ToArray();
            numbers = values.Select(value => value.number).ToArray();
        }

        /// <summary>
        /// Full keys are rebuilt as prefix, colon and stored key. If the two arrays differ in
        /// length, only the pairs the shorter one covers are kept; a null array gives null.
        /// </summary>
        internal WeaponSlotSettings Settings() => keys == null || numbers == null ? null : new WeaponSlotSettings
        {
            values = keys.Take(numbers.Length).Select((key, index) => new WeaponSettingValue { key = prefix + ":" + key, number = numbers[index] }).ToList()
        };

        internal bool TryGet(string key, out float number)
        {
            // The lookup is an exact match on the key with the prefix already removed. A missing
            // key, or an index past the end of numbers, reports false and leaves number at 0. A
            // stored number that FormationMember.Finite rejects also reports false.
            int index = keys == null ? -1 : Array.IndexOf(keys, key);
            number = index >= 0 && index < (numbers?.Length ?? 0) ? numbers[index] : 0f;
            return index >= 0 && index < (numbers?.Length ?? 0) && FormationMember.Finite(number);
        }

        /// <summary>The nearest source at or above the component.</summary>
        internal static AbilityValueSource Of(Component component)
        {
            // The walk starts at the component's own transform and goes up through its parents, so
            // a source on an ability root reaches every component beneath it. The nearest source
            // wins.
            for (Transform current = component != null ? component.transform : null; current != null; current = current.parent)
            {
                AbilityValueSource source = current.GetComponent<AbilityValueSource>();
                if (source != null) return source;
            }
            return null;
        }
    }

    /// <summary>Marks the hidden holder of cloned ability assets; scans skip what lies under it.</summary>
    internal sealed class AbilityTemplateMarker : MonoBehaviour { }

    internal static class UnitAbilityRuntime
    {
        /// <summary>The ability whose referenced prefab is being instantiated, and the key prefix of that reference.</summary>
        internal sealed class SpawnContext
        {
            /// <summary>
            /// Source holds the values. Prefix is the key prefix for objects spawned through the
            /// referenced field. Asset is the prefab that field points to, or null.
            /// </summary>
            internal AbilityValueSource Source;
            internal string Prefix;
            internal GameObject Asset;
        }

        /// <summary>
        /// Each thread sees its own value. Spawned and ApplySpawn read it; when it is null, no
        /// spawned object is configured.
        /// </summary>
        [ThreadStatic] internal static SpawnContext CurrentSpawn;
        /// <summary>
        /// The field is cached after the first lookup that finds it.
        /// </summary>
        private static FieldInfo s_equipped;

        /// <summary>The editor's list of equipped abilities; the field is found by its element type.</summary>
        internal static List<UnitEditorManager.EquipedSpecialAbility> Equipped(UnitEditorManager manager)
        {
            // The field is found by its type rather than its name. If no field matches, the result
            // stays null, the search is repeated on the next call, and a new empty list is
            // returned that is not attached to the manager.
            s_equipped ??= AccessTools.GetDeclaredFields(typeof(UnitEditorManager))
                .FirstOrDefault(field => field.FieldType == typeof(List<UnitEditorManager.EquipedSpecialAbility>));
            return s_equipped?.GetValue(manager) as List<UnitEditorManager.EquipedSpecialAbility> ?? new List<UnitEditorManager.EquipedSpecialAbility>();
        }

        /// <summary>Applies one slot's settings to a live ability object; no settings restore its authored values.</summary>
        internal static void Apply(GameObject instance, WeaponSlotSettings settings, GameObject prefab)
        {
            if (instance == null) return;
            AbilityRuntimeState state = instance.GetComponent<AbilityRuntimeState>();
            // Settings without values undo earlier edits through the existing runtime state. If
            // there is no state, nothing was changed, so nothing is restored.
            if (settings?.HasValues != true)
            {
                state?.Restore();
                return;
            }
            (state ?? instance.AddComponent<AbilityRuntimeState>()).Apply(settings.Clone(), prefab != null ? prefab : instance);
        }

        /// <summary>The edited value of a member of the component, or the original when the ability has none.</summary>
        internal static float Number(Component component, string member, float original)
        {
            AbilityValueSource source = AbilityValueSource.Of(component);
            // The key is the component's path from the source, a slash, and the member. For
            // example, path "Gun" with member "damage" looks up "Gun/damage". With no source, or
            // no finite stored value, the original is returned unchanged.
            return source != null && source.TryGet(UnitWeaponCatalog.ComponentPath(source.transform, component) + "/" + member, out float number)
                ? number : original;
        }

        internal static SpawnContext Context(Component component, string field)
        {
            AbilityValueSource source = AbilityValueSource.Of(component);
            // An ability without a source, or with no keys, produces no context, so its spawns are
            // left unconfigured.
            if (source?.keys == null) return null;
            // The prefixes nest. With source prefix "a", path "Gun" and field "projectile",
            // objects spawned through that field read keys under "a:Gun/projectile:".
            return new SpawnContext
            {
                Source = source,
                Prefix = source.prefix + ":" + UnitWeaponCatalog.ComponentPath(source.transform, component) + "/" + field,
                Asset = component.GetType().GetField(field)?.GetValue(component) as GameObject
            };
        }

        /// <summary>Every Instantiate that returns a GameObject is followed by a call that configures the new object.</summary>
        internal static IEnumerable<CodeInstruction> ReplaceInstantiate(IEnumerable<CodeInstruction> instructions)
        {
            // Every original instruction passes through unchanged. Right after a call to
            // UnityEngine.Object.Instantiate, a call to Spawned is inserted; it takes the result
            // from the stack and returns it, so the code that follows sees the same value.
            foreach (CodeInstruction instruction in instructions)
            {
                yield return instruction;
                if (instruction.operand is MethodInfo method && method.Name == "Instantiate" && method.DeclaringType == typeof(UnityEngine.Object))
                {
                    // Instantiate overloads that return any other type get no added call.
                    if (method.ReturnType == typeof(GameObject))
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnitAbilityRuntime), nameof(Spawned), new[] { typeof(GameObject) }));
                    else if (method.ReturnType == typeof(UnityEngine.Object))
                        yield return new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(UnitAbilityRuntime), nameof(Spawned), new[] { typeof(UnityEngine.Object) }));
                }
            }
        }

        internal static GameObject Spawned(GameObject result)
        {
            // Returning the argument is what lets the inserted call leave the stack exactly as
            // Instantiate left it.
            Configure(result, CurrentSpawn);
            return result;
        }

        internal static UnityEngine.Object Spawned(UnityEngine.Object result)
        {
            // A result that is not a GameObject becomes null in the cast, and Configure ignores
            // it.
            Configure(result as GameObject, CurrentSpawn);
            return result;
        }

        /// <summary>A projectile spawned while an ability spawns its prefab takes that reference's values.</summary>
        internal static void ApplySpawn(GameObject result, GameObject prefab)
        {
            SpawnContext context = CurrentSpawn;
            // Configuration runs only while a context is active, and only when the context names
            // no asset or the spawned prefab is that asset. An unrelated prefab spawned during the
            // same call is left alone.
            if (context != null && (context.Asset == null || context.Asset == prefab)) Configure(result, context);
        }

        /// <summary>
        /// An object that already carries values (a configured clone) keeps them; a plain one gets the
        /// values stored under the reference's prefix.
        /// </summary>
        private static void Configure(GameObject result, SpawnContext context)
        {
            // An object that already carries a source is skipped. An instantiated copy of a
            // configured object brings the source's public arrays with it, so it keeps the values
            // it was copied with.
            if (result == null || context?.Source == null || result.GetComponent<AbilityValueSource>() != null) return;
            WeaponSlotSettings settings = context.Source.Settings();
            // Nothing is attached unless some stored key falls under the full nested prefix
            // followed by a colon. Spawns whose reference was never edited therefore stay native.
            if (settings?.values.Any(value => value.key.StartsWith(context.Prefix + ":", StringComparison.Ordinal)) != true) return;
            // The object receives its own source under the nested prefix, then its effect-radius
            // visuals, then the scanned values.
            result.AddComponent<AbilityValueSource>().Configure(settings, context.Prefix);
            EffectRadiusVisuals.Configure(result, settings, context.Prefix);
            UnitWeaponRuntime.ApplyValues(UnitAbilityCatalog.Scan(result, context.Prefix), settings);
        }
    }

    /// <summary>Settings of Technical Items abilities (types in the TIComponents namespace).</summary>
    internal static class TechnicalAbilityStats
    {
        /// <summary>
        /// The namespace must match exactly, so types in a nested namespace do not count.
        /// </summary>
        internal static bool IsTechnical(Component component) =>
            component != null && component.GetType().Namespace == "TIComponents";

        internal static bool IsAbility(GameObject prefab) =>
            prefab != null && prefab.GetComponentsInChildren<Component>(true).Any(IsTechnical);

        /// <summary>A Technical Items ability can be switched off or delayed as a whole.</summary>
        internal static void Root(List<WeaponParameter> result, GameObject root, string prefix)
        {
            // These two whole-ability entries are offered only at the top-level ability prefix
            // "a", not for nested spawn prefixes. Read shows the values used when nothing is
            // stored: enabled, and no delay.
            if (prefix != "a" || !IsAbility(root)) return;
            result.Add(new WeaponParameter { Key = "a:ti/enabled", Label = "Ability enabled", Hint = "Off removes the ability's effects from the unit.",
                Category = WeaponCategory.Firing, Kind = WeaponValueKind.Toggle, Min = 0f, Max = 1f, Step = 1f, Read = () => 1f });
            result.Add(new WeaponParameter { Key = "a:ti/activationDelay", Label = "Activation delay", Hint = "Battle seconds before the ability switches on.",
                Category = WeaponCategory.Firing, Min = 0f, Max = 3600f, Step = .25f, Read = () => 0f });
        }

        /// <summary>
        /// Each row gives the component type name, the member, its label and category, the neutral
        /// default shown when nothing is stored, and the allowed range.
        /// </summary>
        private static readonly (string Type, string Member, string Label, WeaponCategory Category, float Original, float Min, float Max)[] Members =
        {
            ("ChangeWeaponProjectileHomingBehaviour", "homingForce", "Homing force", WeaponCategory.Projectiles, 1f, 0f, 10000f),
            ("ChangeWeaponProjectileHomingBehaviour", "homingDrag", "Homing drag", WeaponCategory.Projectiles, 1f, 0f, 100f),
            ("ChangeWeaponProjectileHomingBehaviour", "homingMinTurn", "Minimum turn rate", WeaponCategory.Projectiles, 0f, 0f, 10000f),
            ("ChangeWeaponProjectileHomingBehaviour", "homingMaxTurn", "Maximum turn rate", WeaponCategory.Projectiles, 0f, 0f, 10000f),
            ("ChangeWeaponProjectileHomingBehaviour", "homingLift", "Homing lift", WeaponCategory.Projectiles, 0f, -1000f, 1000f),
            ("ChangeWeaponProjectileHomingBehaviour", "homingPrediction", "Target prediction", WeaponCategory.Projectiles, 0f, 0f, 10f),
            ("ChangeWeaponProjectileHomingBehaviour", "homingLifetime", "Homing lifetime", WeaponCategory.Projectiles, 0f, 0f, 3600f),
            ("ThrowMeleeWeaponBehaviour", "throwDamage", "Throw damage", WeaponCategory.Combat, 1f, -100f, 100f),
            ("ThrowMeleeWeaponBehaviour", "throwKnockback", "Throw knockback", WeaponCategory.Combat, 1f, 0f, 100f),
            ("ThrowMeleeWeaponBehaviour", "throwSpeed", "Throw speed", WeaponCategory.Projectiles, 1f, 0f, 100f),
            ("ThrowMeleeWeaponBehaviour", "throwSize", "Throw size", WeaponCategory.Projectiles, 1f, .01f, 100f),
            ("SwapDistanceBaseBehaviour", "swapDistance", "Swap distance", WeaponCategory.Handling, 5f, 0f, 1000f),
            ("SwapDistanceHalfBehaviour", "swapHealthPercent", "Swap health percent", WeaponCategory.Combat, 50f, 0f, 100f),
            ("FusionMechanicBehaviour", "fusionHealth", "Fusion health", WeaponCategory.Combat, 1f, .01f, 100f),
            ("MeleeAddStickBehaviour", "stickDuration", "Stick duration", WeaponCategory.Effects, 1f, 0f, 3600f),
            ("MeleeAddStickBehaviour", "stickBreakForce", "Stick break force", WeaponCategory.Effects, 1000f, 0f, 1000000f),
            ("MeleeAddStickBehaviour", "stickPull", "Stick pull", WeaponCategory.Effects, 0f, -100000f, 100000f),
            ("MeleeAddStickBehaviour", "stickWalkBack", "Walk back when stuck", WeaponCategory.Handling, 0f, 0f, 1f),
            ("AddMeleeBlinkBehaviour", "triggerChance", "Blink chance", WeaponCategory.Combat, 1f, 0f, 1f),
            ("AddMeleeDissarmBehaviour", "triggerChance", "Disarm chance", WeaponCategory.Combat, 1f, 0f, 1f),
            ("NullifyAllDelayBehaviour", "eventDelay", "Event delay", WeaponCategory.Firing, 0f, 0f, 3600f),
            ("NullifyAllDelayBehaviour", "eventRandomDelay", "Event random delay", WeaponCategory.Firing, 0f, 0f, 3600f),
        };

        /// <summary>The values the Technical Items hooks read; each shows its neutral default.</summary>
        internal static void Component(List<WeaponParameter> result, Component component, string path)
        {
            if (!IsTechnical(component)) return;
            // ChangeAbilityProjectileHomingBehaviour is matched to the weapon homing rows, so both
            // types expose the same homing members.
            string type = component.GetType().Name == "ChangeAbilityProjectileHomingBehaviour" ? "ChangeWeaponProjectileHomingBehaviour" : component.GetType().Name;
            foreach (var member in Members.Where(member => member.Type == type))
            {
                // Read reports the table's default rather than a value read from the live
                // component.
                float original = member.Original;
                result.Add(new WeaponParameter { Key = path + "/" + member.Member, Label = member.Label, Category = member.Category,
                    Kind = member.Max == 1f && member.Min == 0f && member.Member == "stickWalkBack" ? WeaponValueKind.Toggle : WeaponValueKind.Number,
                    Min = member.Min, Max = member.Max, Step = member.Max <= 1f ? .05f : .1f, Read = () => original });
            }
        }
    }

    internal static class HeadbuttMotionState
    {
        /// <summary>A dodge move counts as a headbutt when its object is named for one.</summary>
        internal static bool Supports(DodgeMove dodge) =>
            dodge != null && dodge.gameObject.name.IndexOf("headbutt", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
