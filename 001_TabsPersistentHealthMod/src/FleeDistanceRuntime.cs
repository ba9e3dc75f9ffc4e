/*
 * Stores flee settings per blueprint, carries them through unit-editor sessions and blueprint
 * JSON, and applies them to live units. FleeDistanceData keeps settings in weak tables keyed by
 * blueprint, editor and serialized blueprint, and writes or reads them as an extra key in the
 * blueprint JSON. When a unit's ECS values are initialized or updated, FleeDistanceRuntime.Bind
 * copies the blueprint's settings into a lease keyed by the unit's entity and writes the flee
 * distance component. If an external assembly with the expected flee types is loaded, Install
 * rewrites its tuning literals into calls to Constant and patches its path-length checks, so those
 * methods read per-entity settings; without it the speed hook stays idle. FleeRetreatPolicy is a
 * standalone state machine that uses the same settings to enter and leave a retreat.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using Landfall.TABS.AI.Components.Modifiers;
using Landfall.TABS.UnitEditor;
using Unity.Entities;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// Settings live in side tables whose ConditionalWeakTable entries do not keep their keys
    /// alive; each update uses Remove then Add because Add throws on an existing key.
    /// </summary>
    internal static class FleeDistanceData
    {
        /// <summary>
        /// Settings for a blueprint; Set only stores here for blueprints that have a FleeDistance
        /// movement component.
        /// </summary>
        private static readonly ConditionalWeakTable<UnitBlueprint, FleeDistanceSettings> Blueprints = new ConditionalWeakTable<UnitBlueprint, FleeDistanceSettings>();
        private static readonly ConditionalWeakTable<UnitEditorManager, FleeDistanceEditorData> Editors = new ConditionalWeakTable<UnitEditorManager, FleeDistanceEditorData>();
        /// <summary>
        /// Settings tied to a serialized blueprint, either between capture and JSON writing or
        /// between JSON reading and restoring.
        /// </summary>
        private static readonly ConditionalWeakTable<SerializedUnitBlueprint, FleeDistanceSettings> Serialized = new ConditionalWeakTable<SerializedUnitBlueprint, FleeDistanceSettings>();
        /// <summary>
        /// Property name appended to blueprint JSON and looked up again when reading it back.
        /// </summary>
        internal const string JsonKey = "betterTracingFleeDistance";
        /// <summary>
        /// Fallback for ExtendJson when the serialized object it receives has no table entry but
        /// carries the captured id; thread-static so each thread has its own, and cleared after one
        /// use.
        /// </summary>
        [ThreadStatic] private static FleeDistanceSettings s_snapshot;
        [ThreadStatic] private static DatabaseID s_snapshotId;

        internal static bool HasFlee(UnitBlueprint unit)
        {
            // Comparing to true turns a null blueprint or a null component list into false.
            return unit?.MovementComponents?.Any(component => component is FleeDistance) == true;
        }

        internal static float NativeDistance(IEnumerable<IMovementComponent> components)
        {
            // First FleeDistance value, or 0 when the list is null or holds none.
            return components?.OfType<FleeDistance>().Select(component => component.Value).FirstOrDefault() ?? 0f;
        }

        internal static bool Selected(UnitEditorManager manager)
        {
            if (manager == null) return false;
            // Reads the editor's private selected index by reflection; a missing field or a null
            // value gives -1, which the range check below rejects.
            int selected = (int?)AccessTools.Field(typeof(UnitEditorManager), "currentMovementType")?.GetValue(manager) ?? -1;
            // True only when that index points at a FleeDistance entry in the editor's movement
            // list.
            return manager.MovementTypesComponents != null && selected >= 0 && selected < manager.MovementTypesComponents.Count
                && manager.MovementTypesComponents[selected] is FleeDistance;
        }

        internal static FleeDistanceEditorData ForEditor(UnitEditorManager manager)
        {
            // Lazily creates an entry holding only the native distance and a null Settings, so
            // callers must allow for null Settings.
            return Editors.GetValue(manager, owner => new FleeDistanceEditorData { DefaultDistance = NativeDistance(owner.MovementTypesComponents) });
        }

        internal static FleeDistanceSettings Get(UnitBlueprint unit)
        {
            return unit != null && Blueprints.TryGetValue(unit, out FleeDistanceSettings data) ? data : null;
        }

        /// <summary>
        /// Stores a clamped clone of data for the blueprint and rewrites its FleeDistance
        /// components to the stored distance; null data, or a blueprint without a FleeDistance
        /// component, only clears the entry and leaves the components unchanged.
        /// </summary>
        internal static void Set(UnitBlueprint unit, FleeDistanceSettings data)
        {
            if (unit == null) return;
            Blueprints.Remove(unit);
            if (data == null || !HasFlee(unit)) return;
            // Cloning clamps every value to its parameter range and keeps later edits to the
            // caller's object from reaching the blueprint.
            data = data.Clone();
            Blueprints.Add(unit, data);
            // Builds a new list with a fresh FleeDistance in place of each existing one instead of
            // changing the existing component objects.
            unit.MovementComponents = unit.MovementComponents
                .Select(component => component is FleeDistance
                    ? (IMovementComponent)new FleeDistance { Value = data.distance }
                    : component)
                .ToList();
        }

        internal static void Copy(UnitBlueprint unit, UnitBlueprint source)
        {
            // Set clones, so the copy is by value; a source without settings clears the target.
            Set(unit, Get(source));
        }

        /// <summary>
        /// Starts an editor session: the editor gets its own clone of the blueprint's settings, so
        /// edits stay off the blueprint until EditorBlueprint writes them back.
        /// </summary>
        internal static void LoadEditor(UnitEditorManager manager, UnitBlueprint unit)
        {
            Editors.Remove(manager);
            Editors.Add(manager, new FleeDistanceEditorData
            {
                Settings = Get(unit)?.Clone(),
                DefaultDistance = NativeDistance(manager.MovementTypesComponents)
            });
            // A flee blueprint without stored settings is seeded from its current FleeDistance
            // value, e.g. a component value of 25 gives distance 25 with every other field at its
            // default.
            if (Get(unit) == null && HasFlee(unit))
            {
                ForEditor(manager).Settings = new FleeDistanceSettings { distance = NativeDistance(unit.MovementComponents) };
            }
        }

        /// <summary>
        /// Ends an editor session; a later ForEditor call starts a fresh entry with null Settings.
        /// </summary>
        internal static void ClearEditor(UnitEditorManager manager)
        {
            Editors.Remove(manager);
        }

        /// <summary>
        /// Writes the editor's settings back only while the selected movement type is FleeDistance;
        /// choosing another type, or having null editor settings, clears the blueprint's entry
        /// through Set.
        /// </summary>
        internal static void EditorBlueprint(UnitEditorManager manager, UnitBlueprint unit)
        {
            Set(unit, Selected(manager) ? ForEditor(manager).Settings : null);
        }

        /// <summary>
        /// Must run before ExtendJson for the same serialized object; it attaches a clone of the
        /// blueprint's settings to that object and also sets the one-shot thread snapshot.
        /// </summary>
        internal static void CaptureSerialized(UnitBlueprint unit, SerializedUnitBlueprint serialized)
        {
            // Clearing first keeps a snapshot from an earlier blueprint out of this one when this
            // blueprint has no settings.
            s_snapshot = null;
            if (serialized == null) return;
            Serialized.Remove(serialized);
            FleeDistanceSettings data = Get(unit);
            if (data == null) return;
            Serialized.Add(serialized, data.Clone());
            s_snapshot = data.Clone();
            s_snapshotId = serialized.m_id;
        }

        /// <summary>
        /// Appends the settings as one more top-level property by cutting the JSON at its last
        /// closing brace, e.g. {"a":1} becomes {"a":1,"betterTracingFleeDistance":{...}} with line
        /// breaks before the key and before the final brace.
        /// </summary>
        internal static void ExtendJson(object value, ref string json)
        {
            if (!(value is SerializedUnitBlueprint serialized) || string.IsNullOrEmpty(json)) return;
            // The table entry wins; the snapshot is used only when it has none and the ids match.
            if (!Serialized.TryGetValue(serialized, out FleeDistanceSettings data) && serialized.m_id == s_snapshotId) data = s_snapshot;
            // The snapshot is consumed whether or not it was used, so it cannot reach a later
            // call.
            s_snapshot = null;
            int close = json.LastIndexOf('}');
            if (data != null && close >= 0)
                json = json.Substring(0, close).TrimEnd() + ",\n\"" + JsonKey + "\":" + JsonUtility.ToJson(data) + "\n}";
        }

        /// <summary>
        /// Replaces any earlier entry for this serialized object; only payloads with version 1 are
        /// kept, and a payload that fails to parse is logged as a warning and leaves no entry.
        /// </summary>
        internal static void ReadJson(string json, object value)
        {
            if (!(value is SerializedUnitBlueprint serialized)) return;
            Serialized.Remove(serialized);
            try
            {
                string payload = UnitFormationData.ExtractPayload(json, JsonKey);
                FleeDistanceSettings data = string.IsNullOrEmpty(payload) ? null : JsonUtility.FromJson<FleeDistanceSettings>(payload);
                // Clone clamps values read from a file into the parameter ranges.
                if (data != null && data.version == 1) Serialized.Add(serialized, data.Clone());
            }
            catch (Exception ex) { BetterTracingPlugin.LogPluginWarning("Could not read Flee Distance settings: " + ex.Message); }
        }

        /// <summary>
        /// Moves settings from a serialized blueprint onto a live one; with no entry, Set clears
        /// the blueprint's settings.
        /// </summary>
        internal static void RestoreSerialized(SerializedUnitBlueprint serialized, UnitBlueprint unit)
        {
            Set(unit, serialized != null && Serialized.TryGetValue(serialized, out FleeDistanceSettings data) ? data : null);
        }

        /// <summary>
        /// Reads settings straight from a file's JSON for a flee blueprint that has none yet,
        /// skipping the deserialization when the JSON lacks the settings key.
        /// </summary>
        internal static void RestoreFileJson(UnitBlueprint unit, string json)
        {
            if (unit?.Entity == null || Get(unit) != null || !HasFlee(unit) || string.IsNullOrEmpty(json)
                || UnitFormationData.ExtractPayload(json, JsonKey) == null) return;
            SerializedUnitBlueprint serialized = JsonUtility.FromJson<SerializedUnitBlueprint>(json);
            // The id check keeps JSON that belongs to another blueprint from being applied to this
            // one.
            if (serialized == null || serialized.m_id != unit.Entity.GUID) return;
            ReadJson(json, serialized);
            RestoreSerialized(serialized, unit);
        }
    }

    /// <summary>
    /// Per-unit component holding the runtime copy of settings for one entity; Source is the
    /// blueprint's settings object it came from, compared by reference in Bind to skip redundant
    /// rebinds.
    /// </summary>
    internal sealed class FleeDistanceLease : MonoBehaviour
    {
        internal Entity Entity;
        internal FleeDistanceSettings Settings;
        internal FleeDistanceSettings Source;
        /// <summary>
        /// Release only removes the map entry if it still points at this lease.
        /// </summary>
        private void OnDestroy() { FleeDistanceRuntime.Release(Entity, this); }
    }

    internal static class FleeDistanceRuntime
    {
        /// <summary>
        /// Entity-to-lease map read by Constant and Speed; destroyed leases are pruned lazily in
        /// Get.
        /// </summary>
        private static readonly Dictionary<Entity, FleeDistanceLease> Units = new Dictionary<Entity, FleeDistanceLease>();
        /// <summary>
        /// Flee test taken from the external assembly; stays null when Install does not find that
        /// assembly, which turns Speed into a no-op.
        /// </summary>
        private static Func<EntityManager, Entity, bool> s_shouldFlee;
        /// <summary>
        /// Settings for the path search running on this thread, set by PathBegin and read by the
        /// length prefixes.
        /// </summary>
        [ThreadStatic] private static FleeDistanceSettings s_pathSettings;

        internal static bool HasExternalProvider { [MethodImpl(MethodImplOptions.NoInlining)] get { return s_shouldFlee != null; } }

        /// <summary>
        /// Only units whose entity exists and has a FleeDistance component are handled; a blueprint
        /// without settings drops any lease, so Constant returns the original literals for that
        /// entity.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Bind(Unit unit)
        {
            if (unit == null) return;
            FleeDistanceSettings settings = FleeDistanceData.Get(unit.unitBlueprint);
            GameObjectEntity owner = unit.GetComponent<GameObjectEntity>();
            if (owner == null || owner.EntityManager == null || !owner.EntityManager.IsCreated
                || !owner.EntityManager.Exists(owner.Entity)
                || !owner.EntityManager.HasComponent<FleeDistance>(owner.Entity)) return;
            StandaloneFleeController.Bind(unit, owner);
            FleeDistanceLease lease = unit.GetComponent<FleeDistanceLease>();
            if (settings == null)
            {
                if (lease != null) { Release(lease.Entity, lease); UnityEngine.Object.Destroy(lease); }
                return;
            }
            // Already bound to this entity with this exact settings object, so nothing changed.
            if (lease != null && lease.Entity == owner.Entity && lease.Source == settings) return;
            lease = lease ?? unit.gameObject.AddComponent<FleeDistanceLease>();
            // A lease reused from an older entity first gives up that entity's map entry.
            if (lease.Entity != owner.Entity) Release(lease.Entity, lease);
            lease.Entity = owner.Entity;
            lease.Source = settings;
            // The lease holds its own clone; because Set stores a new object each time, a later
            // Set changes Source's identity and the next Bind rebinds.
            lease.Settings = settings.Clone();
            Units[owner.Entity] = lease;
            // Makes the ECS flee distance match the settings, e.g. distance 30 writes
            // FleeDistance.Value 30.
            owner.EntityManager.SetComponentData(owner.Entity, new FleeDistance { Value = settings.distance });
        }

        /// <summary>
        /// Removing only when the entry is owned by this lease means releasing a stale lease never
        /// drops a newer one for the same entity.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Release(Entity entity, FleeDistanceLease lease)
        {
            if (Units.TryGetValue(entity, out FleeDistanceLease current) && current == lease) Units.Remove(entity);
        }

        private static FleeDistanceSettings Get(Entity entity)
        {
            if (!Units.TryGetValue(entity, out FleeDistanceLease lease)) return null;
            // A destroyed lease compares equal to null under Unity's object equality, so its entry
            // is removed here.
            if (lease == null) { Units.Remove(entity); return null; }
            return lease.Settings;
        }

        /// <summary>
        /// Stands in for a tuning literal in the patched methods: returns the literal for entities
        /// without a lease, otherwise the mapped field. Field 9 is the route distance, e.g. minPath
        /// 12 and maxPath 15 give 13.5, the same value as the literal it replaces.
        /// </summary>
        internal static float Constant(float original, Entity entity, int field)
        {
            FleeDistanceSettings settings = Get(entity);
            return settings == null ? original : field == 9 ? settings.RouteDistance : settings.Read(field);
        }

        /// <summary>
        /// Scales the requested speed only for an active unit that is neither possessed nor
        /// remotely controlled, has positive speed and a speed factor other than 1, and that the
        /// external test reports as fleeing; e.g. 4 with factor 1.5 becomes 6.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Speed(UnitAPI api, ref float movementSpeed)
        {
            if (s_shouldFlee == null || api == null || !api.Active || api.IsPossessed || api.IsRemotelyControlled || movementSpeed <= .0f) return;
            GameObjectEntity owner = api.GetComponent<GameObjectEntity>();
            if (owner == null || owner.EntityManager == null || !owner.EntityManager.IsCreated) return;
            FleeDistanceSettings settings = Get(owner.Entity);
            if (settings != null && settings.speed != 1f && s_shouldFlee(owner.EntityManager, owner.Entity)) movementSpeed *= settings.speed;
        }

        /// <summary>
        /// One patch target: the external type and method names, plus pairs of a float literal to
        /// find and the settings field index that replaces it.
        /// </summary>
        internal sealed class Specification
        {
            internal readonly string Type;
            internal readonly string Method;
            internal readonly (float, int)[] Values;
            internal Specification(string type, string method, params (float, int)[] values)
            {
                Type = type;
                Method = method;
                Values = values;
            }
        }

        /// <summary>
        /// Each literal equals the default of the field it maps to (exit buffer .5, attack delay 1,
        /// threat radius 4, recovery cooldown 2, stall delay .5, route distance 13.5), so default
        /// settings reproduce the unpatched behaviour.
        /// </summary>
        internal static readonly Specification[] Specifications = new[]
        {
            new Specification("FleeShouldFleeCache", "Evaluate", (.5f, 1)),
            new Specification("FleePostFleeAttackCooldown", "RecordExit", (1f, 8)),
            new Specification("FleeDistanceAiState", "ShouldUseCornerEscape", (4f, 5)),
            new Specification("FleeDistanceAiState", "ShouldRecoverFromStall", (4f, 5), (2f, 7)),
            new Specification("FleeDistanceAiState", "IsPathProgressStalled", (.5f, 6)),
            new Specification("FleeDistancePathHelper", "TryResolveAwayDirection", (4f, 5)),
            new Specification("FleeDistancePathHelper", "AdvanceSearchCandidate", (13.5f, 9))
        };

        /// <summary>
        /// Without the external flee cache type it returns without patching anything; once that
        /// type is found, a missing transpiler target throws a MissingMethodException.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void Install(Harmony harmony)
        {
            Type cache = AccessTools.TypeByName("StayCombatFix.FleeShouldFleeCache, StayCombatFix");
            if (cache == null) return;
            MethodInfo fleeTest = AccessTools.Method(cache, "ShouldFlee", new[] { typeof(EntityManager), typeof(Entity) });
            if (fleeTest == null) throw new MissingMethodException(cache.FullName, "ShouldFlee");
            // Bound once as a delegate so Speed can call the static test directly instead of
            // through reflection.
            s_shouldFlee = (Func<EntityManager, Entity, bool>)Delegate.CreateDelegate(typeof(Func<EntityManager, Entity, bool>), fleeTest);
            foreach (Specification specification in Specifications)
            {
                Type type = AccessTools.TypeByName("StayCombatFix." + specification.Type + ", StayCombatFix");
                MethodInfo original = type == null ? null : AccessTools.Method(type, specification.Method);
                if (original == null) throw new MissingMethodException(specification.Type, specification.Method);
                // All targets share one transpiler, which looks up its Specification from the
                // method being patched.
                harmony.Patch(original, transpiler: new HarmonyMethod(typeof(FleeDistanceRuntime), "Transpile"));
            }
            Type helper = AccessTools.TypeByName("StayCombatFix.FleeDistancePathHelper, " + "StayCombatFix");
            MethodInfo path = AccessTools.Method(helper, "AdvanceSearchCandidate");
            // The prefix and finalizer bracket each path search so the length prefixes see that
            // entity's settings, and the finalizer restores the previous value even when the
            // search throws.
            harmony.Patch(path, prefix: new HarmonyMethod(typeof(FleeDistanceRuntime), "PathBegin"), finalizer: new HarmonyMethod(typeof(FleeDistanceRuntime), "PathEnd"));
            harmony.Patch(AccessTools.Method(helper, "IsPathLengthValid"), prefix: new HarmonyMethod(typeof(FleeDistanceRuntime), "PathLength"));
            harmony.Patch(AccessTools.Method(helper, "IsRelaxedPathLengthValid"), prefix: new HarmonyMethod(typeof(FleeDistanceRuntime), "RelaxedLength"));
        }

        /// <summary>
        /// After each matching float literal it inserts the entity argument, the field index and a
        /// call to Constant, which consumes the literal left on the stack and returns the
        /// replacement. Each listed literal must occur exactly once; zero or several matches throw,
        /// so a changed target is not patched silently.
        /// </summary>
        internal static IEnumerable<CodeInstruction> Transpile(IEnumerable<CodeInstruction> instructions, MethodBase __originalMethod)
        {
            Specification specification = Specifications.Single(spec => spec.Type == __originalMethod.DeclaringType.Name && spec.Method == __originalMethod.Name);
            int entityArgument = Array.FindIndex(__originalMethod.GetParameters(), parameter => parameter.ParameterType == typeof(Entity));
            // Ldarg takes the parameter index as the argument index, which only holds for static
            // methods, hence the static requirement.
            if (entityArgument < 0 || !__originalMethod.IsStatic) throw new InvalidOperationException("Flee settings require a static entity-scoped method.");
            int[] counts = new int[specification.Values.Length];
            var result = new List<CodeInstruction>();
            foreach (CodeInstruction instruction in instructions)
            {
                result.Add(instruction);
                // Floats are compared exactly, so only the exact values in the Specification
                // match.
                if (instruction.opcode == OpCodes.Ldc_R4 && instruction.operand is float value)
                    for (int i = 0; i < specification.Values.Length; i++)
                        if (value == specification.Values[i].Item1)
                        {
                            counts[i]++;
                            result.Add(new CodeInstruction(OpCodes.Ldarg, entityArgument));
                            result.Add(new CodeInstruction(OpCodes.Ldc_I4, specification.Values[i].Item2));
                            result.Add(new CodeInstruction(OpCodes.Call, AccessTools.Method(typeof(FleeDistanceRuntime), "Constant")));
                        }
            }
            if (counts.Any(count => count != 1)) throw new InvalidOperationException("The installed Flee AI tuning changed: " + specification.Method);
            return result;
        }

        /// <summary>
        /// Saves the outer value in __state so a nested or re-entered search restores it
        /// afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static void PathBegin(Entity entity, out FleeDistanceSettings __state) { __state = s_pathSettings; s_pathSettings = Get(entity); }
        /// <summary>
        /// Returning the exception passes it on unchanged.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static Exception PathEnd(FleeDistanceSettings __state, Exception __exception) { s_pathSettings = __state; return __exception; }
        /// <summary>
        /// Without settings the original check runs; otherwise its result is replaced and the
        /// original is skipped.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool PathLength(float length, ref bool __result) { if (s_pathSettings == null) return true; __result = s_pathSettings.AcceptsPath(length); return false; }
        /// <summary>
        /// Relaxed check, e.g. minPath 12 accepts any finite length of at least 6.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)] private static bool RelaxedLength(float length, ref bool __result) { if (s_pathSettings == null) return true; __result = s_pathSettings.AcceptsPath(length, true); return false; }
    }

    [HarmonyPatch(typeof(UnitAPI), "UpdateECSValues")]
    internal static class FleeDistanceEcsPatch
    {
        /// <summary>
        /// Last priority places this rebind after other postfixes on the same method.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HarmonyPriority(Priority.Last)]
        private static void Postfix(UnitAPI __instance) { FleeDistanceRuntime.Bind(__instance.GetComponent<Unit>()); }
    }

    [HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
    internal static class FleeDistanceInitializePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitAPI __instance) { FleeDistanceRuntime.Bind(__instance.GetComponent<Unit>()); }
    }

    [HarmonyPatch(typeof(UnitAPI), "SetMovementSpeed", new[] { typeof(float), typeof(bool) })]
    internal static class FleeDistanceSpeedPatch
    {
        // Last priority runs this after other prefixes, so it scales the speed they leave.
        [MethodImpl(MethodImplOptions.NoInlining)]
        [HarmonyPriority(Priority.Last)]
        private static void Prefix(UnitAPI __instance, ref float movementSpeed)
        {
            FleeDistanceRuntime.Speed(__instance, ref movementSpeed);
        }
    }

    /// <summary>
    /// Public fields so Unity's JsonUtility serializes them; indices used by Read, Write and
    /// FleeDistanceParameters.All follow the field order below, from distance as 0 to attackDelay
    /// as 8.
    /// </summary>
    [Serializable]
    public sealed class FleeDistanceSettings
    {
        /// <summary>
        /// Not indexed, so Clone never copies it and a clone always has version 1; ReadJson rejects
        /// other versions.
        /// </summary>
        public int version = 1;
        public float distance = 10f;
        public float exitBuffer = .5f;
        public float speed = 1f;
        public float minPath = 12f;
        public float maxPath = 15f;
        public float threatRadius = 4f;
        public float stallDelay = .5f;
        public float recoveryCooldown = 2f;
        public float attackDelay = 1f;

        /// <summary>
        /// Index 9 is absent here; Constant handles it through RouteDistance.
        /// </summary>
        internal float Read(int field)
        {
            switch (field)
            {
                case 0: return distance;
                case 1: return exitBuffer;
                case 2: return speed;
                case 3: return minPath;
                case 4: return maxPath;
                case 5: return threatRadius;
                case 6: return stallDelay;
                case 7: return recoveryCooldown;
                case 8: return attackDelay;
                default: throw new ArgumentOutOfRangeException("field");
            }
        }

        internal void Write(int field, float value)
        {
            switch (field)
            {
                case 0: distance = value; break;
                case 1: exitBuffer = value; break;
                case 2: speed = value; break;
                case 3: minPath = value; break;
                case 4: maxPath = value; break;
                case 5: threatRadius = value; break;
                case 6: stallDelay = value; break;
                case 7: recoveryCooldown = value; break;
                case 8: attackDelay = value; break;
                default: throw new ArgumentOutOfRangeException("field");
            }
        }

        /// <summary>
        /// Copies the nine indexed fields, each clamped to its parameter range; a value
        /// FormationMember.Finite rejects falls back to the field's default. maxPath is then raised
        /// to minPath if lower, e.g. minPath 20 and maxPath 15 give maxPath 20.
        /// </summary>
        internal FleeDistanceSettings Clone()
        {
            var result = new FleeDistanceSettings();
            for (int i = 0; i < FleeDistanceParameters.All.Length; i++)
            {
                FleeDistanceParameter parameter = FleeDistanceParameters.All[i];
                float value = Read(i);
                result.Write(i, FormationMember.Finite(value) ? Math.Max(parameter.Min, Math.Min(parameter.Max, value)) : result.Read(i));
            }
            result.maxPath = Math.Max(result.minPath, result.maxPath);
            return result;
        }

        /// <summary>
        /// Always true for a clone.
        /// </summary>
        internal bool ValidPaths { get { return minPath <= maxPath; } }
        internal float RouteDistance { get { return (minPath + maxPath) * .5f; } }
        /// <summary>
        /// Strict mode needs a length from minPath to maxPath inclusive; relaxed mode has no upper
        /// bound and accepts at least half of minPath.
        /// </summary>
        internal bool AcceptsPath(float length, bool relaxed = false)
        {
            return FormationMember.Finite(length) && (relaxed ? length >= minPath * .5f : length >= minPath && length <= maxPath);
        }
    }

    /// <summary>
    /// Group indexes FleeDistanceParameters.Groups; Min and Max form the clamp range that Clone
    /// applies.
    /// </summary>
    internal sealed class FleeDistanceParameter
    {
        internal readonly string Name;
        internal readonly string Hint;
        internal readonly int Group;
        internal readonly float Min;
        internal readonly float Max;
        internal FleeDistanceParameter(string name, string hint, int group, float min, float max)
        { Name = name; Hint = hint; Group = group; Min = min; Max = max; }
    }

    internal static class FleeDistanceParameters
    {
        internal static readonly string[] Groups = { "BEHAVIOUR", "PATHS", "RECOVERY" };
        /// <summary>
        /// Order must match the field indices of FleeDistanceSettings.Read and Write, since Clone
        /// pairs entry i with field i.
        /// </summary>
        internal static readonly FleeDistanceParameter[] All =
        {
            new FleeDistanceParameter("Flee distance", "Enemy distance that starts a retreat, in metres. Zero only triggers at contact.", 0, 0f, 1000f),
            new FleeDistanceParameter("Safe distance buffer", "Extra distance to gain before leaving flee mode, in metres.", 0, 0f, 100f),
            new FleeDistanceParameter("Retreat speed", "Movement-speed multiplier while fleeing. Normal movement keeps its own speed.", 0, .1f, 5f),
            new FleeDistanceParameter("Minimum path length", "Preferred escape-route minimum, in metres. Shorter safe routes remain a fallback.", 1, 1f, 200f),
            new FleeDistanceParameter("Maximum path length", "Preferred escape-route maximum, in metres. Must be at least the minimum.", 1, 1f, 200f),
            new FleeDistanceParameter("Nearby threat radius", "Enemy radius used for corner escape and combined escape direction, in metres.", 1, .1f, 100f),
            new FleeDistanceParameter("Stuck recovery delay", "Seconds without path progress before checking for a corner escape.", 2, .05f, 30f),
            new FleeDistanceParameter("Recovery cooldown", "Minimum seconds between attempts to recover from a stalled retreat.", 2, 0f, 30f),
            new FleeDistanceParameter("Attack recovery delay", "Seconds after a retreat ends before the unit may attack again. Zero removes the delay.", 2, 0f, 30f)
        };
    }

    /// <summary>
    /// Tracks one unit's retreat: whether it is fleeing, when it may attack again, and when a
    /// stalled retreat may try recovery.
    /// </summary>
    internal sealed class FleeRetreatPolicy
    {
        /// <summary>
        /// Infinity means no progress recorded since the last reset, so any finite distance counts
        /// as progress.
        /// </summary>
        private float _bestRemaining = float.PositiveInfinity;
        private float _progressAt;
        /// <summary>
        /// Negative infinity lets the first recovery pass the cooldown check.
        /// </summary>
        private float _recoverAt = float.NegativeInfinity;
        internal bool Fleeing { get; private set; }
        internal float AttackAfter { get; private set; }

        /// <summary>
        /// Returns whether the unit should flee now; when not automated, all retreat state is
        /// cleared.
        /// </summary>
        internal bool Update(bool automated, float nearest, float now, FleeDistanceSettings settings)
        {
            if (!automated)
            {
                Fleeing = false;
                AttackAfter = 0f;
                return false;
            }
            // Entering needs nearest at most distance, staying allows distance plus exitBuffer;
            // e.g. distance 10 and buffer .5 start a retreat at 10 and end it beyond 10.5. A value
            // Finite rejects never triggers one.
            bool due = FormationMember.Finite(nearest) && nearest <= settings.distance + (Fleeing ? settings.exitBuffer : .0f);
            // Leaving a retreat starts the attack delay, e.g. exiting at 7 with delay 1 blocks
            // attacks until 8.
            if (Fleeing && !due) AttackAfter = now + settings.attackDelay;
            // Entering resets progress tracking so stall timing starts now.
            if (!Fleeing && due) Progress(float.PositiveInfinity, now);
            Fleeing = due;
            return due;
        }

        internal bool BlocksAttack(float now) { return Fleeing || now < AttackAfter; }
        internal void Progress(float remaining, float now) { _bestRemaining = remaining; _progressAt = now; }
        /// <summary>
        /// Only an improvement of more than .15 over the best remaining distance counts as
        /// progress; returns true once progress has stalled for stallDelay and recoveryCooldown has
        /// passed since the last recovery, then resets tracking. E.g. with .5 and 2, progress last
        /// at 3 allows recovery at 3.5 and the next no earlier than 5.5.
        /// </summary>
        internal bool Recover(float remaining, float now, FleeDistanceSettings settings)
        {
            if (remaining < _bestRemaining - .15f) Progress(remaining, now);
            if (now - _progressAt < settings.stallDelay || now - _recoverAt < settings.recoveryCooldown) return false;
            _recoverAt = now;
            Progress(float.PositiveInfinity, now);
            return true;
        }
    }
}
