using System;
using System.Linq;
using System.Runtime.CompilerServices;
using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.AI;
using TFBGames;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    [BepInPlugin(Guid, "Better Tracing", "1.0.0")]
    [BepInDependency("modder.staycombatfix", BepInDependency.DependencyFlags.SoftDependency)]
    public sealed class BetterTracingPlugin : BaseUnityPlugin
    {
        internal const string Guid = "ixmeren.tabs.better_tracing";
        /// <summary>
        /// Gameplay setting key; it holds a navigation word, so an arena that isolates navigation
        /// finds it and can lock it to Off. Option 0 is Off, option 1 is On.
        /// </summary>
        internal const string SettingKey = "GAMEPLAY_BETTER_TRACING";
        /// <summary>Its own source, so messages logged before Awake are kept too.</summary>
        private static readonly ManualLogSource Log = BepInEx.Logging.Logger.CreateLogSource("Better Tracing");
        private static bool s_enabled = true;
        private Harmony _harmony;
        private SettingsInstance _setting;

        internal static bool IsEnabled() => s_enabled;

        /// <summary>Takes the option index of the gameplay setting: 0 turns navigation off.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        internal static void SetEnabled(int value) => s_enabled = value != 0;

        internal static void LogPluginInfo(string message) => Log.LogInfo(message);

        internal static void LogPluginWarning(string message) => Log.LogWarning(message);

        private void Awake()
        {
            _harmony = new Harmony(Guid);
            // PatchAll class by class: a transpiler whose target changed throws, and one such class
            // must not leave every later class unpatched.
            foreach (Type type in AccessTools.GetTypesFromAssembly(typeof(BetterTracingPlugin).Assembly).Where(type => type.GetCustomAttributes(typeof(HarmonyAttribute), true).Length > 0))
            {
                try { _harmony.CreateClassProcessor(type).Patch(); }
                catch (Exception error) { LogPluginWarning("Could not patch " + type.Name + ": " + error.Message); }
            }
            Install(FleeDistanceRuntime.Install);
            Install(UnitBehaviourRuntime.Install);
            // The game's content is registered before the plug-ins load; units read at boot find the spawner.
            SpawnerAbilityRegistry.Register(DM.ContentDatabase.Instance());
            LogPluginInfo("Better Tracing enabled.");
        }

        /// <summary>Technical Items may load after this plug-in, so its hooks wait for Start.</summary>
        private void Start() => Install(TechnicalAbilityRuntime.Install);

        private void Install(Action<Harmony> install)
        {
            try { install(_harmony); LogPluginInfo(install.Method.DeclaringType?.Name + ".Install ran."); }
            catch (Exception error) { LogPluginWarning("Could not install " + install.Method.DeclaringType?.Name + ": " + error.Message); }
        }

        /// <summary>
        /// The settings service exists only once the game has booted, so the setting is added on the
        /// first frame that finds it.
        /// </summary>
        private void Update()
        {
            if (_setting != null) return;
            GlobalSettingsHandler handler = ServiceLocator.GetService<GlobalSettingsHandler>();
            if (handler == null) return;
            _setting = handler.GetSettingsInstance(SettingKey);
            if (_setting == null)
            {
                // The choice saved by SaveSettings on an earlier run is read back; On by default.
                _setting = new SettingsInstance { m_settingsKey = SettingKey, options = new[] { "Off", "On" }, defaultValue = 1, currentValue = PlayerPrefs.GetInt(SettingKey, 1) == 0 ? 0 : 1 };
                var field = AccessTools.Field(typeof(GlobalSettingsHandler), "m_gameplaySettings");
                field.SetValue(handler, ((field.GetValue(handler) as SettingsInstance[]) ?? Array.Empty<SettingsInstance>()).Append(_setting).ToArray());
            }
            SetEnabled(_setting.currentValue);
        }

        private void OnDestroy() => TracingGeometry.ReleaseQueryCollider();
    }

    /// <summary>A setting change is saved through SaveSettings; the plug-in reads its own key there.</summary>
    [HarmonyPatch(typeof(SettingsInstance), "SaveSettings")]
    internal static class BetterTracingSettingSavePatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(SettingsInstance __instance)
        {
            if (__instance?.m_settingsKey == BetterTracingPlugin.SettingKey) BetterTracingPlugin.SetEnabled(__instance.currentValue);
        }
    }

    /// <summary>
    /// Per-unit tracing: while the target stands in clear sight on walkable ground, the unit heads
    /// straight at it instead of along the coarse native path. The obstacle detour skips this while
    /// it steers.
    /// </summary>
    internal sealed class BetterTracingController : MonoBehaviour
    {
        private UnitAPI _api;
        private Unit _unit;

        internal void Initialize(UnitAPI api)
        {
            _api = api;
            _unit = api.GetComponent<Unit>();
        }

        private void LateUpdate()
        {
            if (!BetterTracingPlugin.IsEnabled() || !TracingGeometry.IsLocallyControlled(_unit) || _api.IsPossessed ||
                StandaloneFleeController.IsApplying(_api) || GetComponent<GroundPathRecovery>()?.IsSteering == true ||
                MeleeDistanceRuntime.CanStopForAttack(_unit)) return;
            Rigidbody rig = _unit.data.mainRig, target = _unit.data.targetMainRig;
            if (rig == null || target == null || !_unit.data.isGrounded) return;
            Vector3 delta = target.position - rig.position;
            delta.y = 0f;
            // Only far targets (beyond 3) within 30 are traced; close ones are the native attack
            // approach's job.
            // Only a unit already closing in is straightened, so retreats and circling keep their heading.
            if (delta.sqrMagnitude < 9f || delta.sqrMagnitude > 900f || Vector3.Dot(rig.velocity, delta) <= 0f) return;
            Vector3 from = rig.worldCenterOfMass;
            foreach (RaycastHit hit in Physics.RaycastAll(from, target.position - from, Vector3.Distance(from, target.position), ~0, QueryTriggerInteraction.Ignore))
                if (TracingGeometry.IsEnvironment(hit.collider, _unit) && hit.normal.y < 0.6f) return;
            _api.SetLookDirection(delta.normalized, true);
        }
    }

    [HarmonyPatch(typeof(UnitAPI), "InitializeECSUnit")]
    internal static class BetterTracingControllerInitPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(UnitAPI __instance)
        {
            if (__instance == null) return;
            (__instance.GetComponent<BetterTracingController>() ?? __instance.gameObject.AddComponent<BetterTracingController>()).Initialize(__instance);
        }
    }
}
