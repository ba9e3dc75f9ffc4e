/*
 * Checks, inside the shared host, that the tracing plugin loaded and patched correctly and that
 * another part can still reach it. Harmony's patch records are matched against every class in the
 * plugin assembly that carries HarmonyPatch. The captured boot log is checked for three install
 * lines and for error lines. The navigation setting is saved as off and then restored, and the
 * other part's reflective lookups are checked by name. Every test here shares one host, so
 * settings changed here are put back before the test ends.
 */
using System;
using System.Linq;
using BepInEx.Bootstrap;
using HarmonyLib;
using Tabs.PersistentHealth.Mod;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// Puts the class in the xUnit collection named host, so its tests run one at a time with the
    /// other host tests and receive the shared HostFixture through the constructor.
    /// </summary>
    [Collection("host")]
    public sealed class Part001StartTests
    {
        private readonly HostFixture host;
        public Part001StartTests(HostFixture host) { this.host = host; }

        /// <summary>
        /// Copies the log under a lock on the list itself, so the copy is not taken in the middle
        /// of an append made under that same lock. Assertions then run on the array without holding
        /// the lock.
        /// </summary>
        private static string[] BootLog() { lock (BepInEx.Logging.Logger.Lines) return BepInEx.Logging.Logger.Lines.ToArray(); }

        [Fact]
        public void PluginLoadsPatchesEveryClassAndRunsTheThreeInstalls()
        {
            Arena.ToMainMenu(host); // the arena suspends part 001's navigation patches while it is open
            Assert.Contains(BetterTracingPlugin.Guid, Chainloader.PluginInfos.Keys);
            // Gathers the declaring class of every prefix, postfix, transpiler and finalizer whose
            // owner is the plugin's GUID, across all patched methods, so a class counts as patched
            // if it supplies any one kind.
            var patched = Harmony.GetAllPatchedMethods().Select(Harmony.GetPatchInfo)
                .SelectMany(info => info.Prefixes.Concat(info.Postfixes).Concat(info.Transpilers).Concat(info.Finalizers))
                .Where(patch => patch.owner == BetterTracingPlugin.Guid).Select(patch => patch.PatchMethod.DeclaringType).ToHashSet();
            // With inherit set to false, only types that carry HarmonyPatch themselves are listed,
            // and each nested patch class is checked on its own.
            var classes = typeof(BetterTracingPlugin).Assembly.GetTypes().Where(type => type.GetCustomAttributes(typeof(HarmonyPatch), false).Length > 0);
            // Asserting on the names of the unpatched classes, rather than on a count, makes a
            // failure list exactly which classes were never applied.
            Assert.Empty(classes.Where(type => !patched.Contains(type)).Select(type => type.Name));
            string[] log = BootLog();
            foreach (string install in new[] { "FleeDistanceRuntime", "UnitBehaviourRuntime", "TechnicalAbilityRuntime" })
                Assert.Contains(log, line => line.Contains(install + ".Install ran."));
            // Only lines from the plugin's own log source are checked. A line containing Exception
            // anywhere, or starting with an error tag, fails the test.
            Assert.DoesNotContain(log, line => line.Contains(":Better Tracing]") && (line.Contains("Exception") || line.StartsWith("[Error")));
        }

        [Fact]
        public void NavigationSettingHasAnOffOptionThatPart002FindsAndSavingOffDisablesTracing()
        {
            // The setting may be registered some time after the plugin loads, so the test waits
            // for it before reading it.
            host.RunUntil(() => ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance(BetterTracingPlugin.SettingKey) != null, 5, "setting added");
            SettingsInstance setting = ServiceLocator.GetService<GlobalSettingsHandler>().GetSettingsInstance(BetterTracingPlugin.SettingKey);
            Assert.Same(typeof(BetterTracingPlugin).Assembly, ArenaBetterTracing.Find());
            // Index 0 must be the off option, which is why saving 0 below is expected to turn
            // tracing off.
            Assert.Equal(0, ArenaNavigationPolicy.OffOption(setting));
            int before = setting.currentValue;
            try
            {
                setting.currentValue = 0;
                setting.SaveSettings();
                Assert.False(BetterTracingPlugin.IsEnabled());
            }
            finally { setting.currentValue = before; setting.SaveSettings(); }
            // For example, if the saved value was 1, tracing must be on again after the restore;
            // if it was 0, tracing stays off.
            Assert.Equal(before != 0, BetterTracingPlugin.IsEnabled());
        }

        [Fact]
        public void Part002ReachesPart001MembersByName()
        {
            string[] members =
            {
                "BetterTracingPlugin.IsEnabled", "BetterTracingPlugin.SetEnabled", "WeaponLoadedProjectileVisual.Apply",
                "UnitBehaviourRuntime.AllowsTargetDistance", "BehaviourCatalog.Register", "BehaviourCatalog.Unregister",
                "SpawnLocomotionRuntime.Arm", "ShortRangeRangedPathAssist.CanAttackFromCurrentPosition", "UnitFormationData.Get",
                "UnitFormationData.ResolveMember", "UnitFormationData.Set", "UnitFormationData.ReadJson", "UnitFormationData.RestoreSerialized",
                "UnitAbilityRuntime.Apply", "SpawnerSchedule.Advance", "UnitWeaponData.Get", "UnitWeaponData.Id", "WeaponExplosionDamage.TakeDamage",
            };
            // Each entry is split at its dot into a short type name, resolved through
            // ArenaBetterTracing.Type, and a method name looked up with AccessTools. An entry that
            // no longer resolves fails the assertion.
            Assert.DoesNotContain(members, member => AccessTools.Method(ArenaBetterTracing.Type(member.Split('.')[0]), member.Split('.')[1]) == null);
            Assert.NotNull(ArenaBetterTracing.Type("FastUnitCollisionGuard"));
            // A type and a field are not methods, so they are checked separately from the list
            // above.
            Assert.NotNull(AccessTools.Field(ArenaBetterTracing.Type("FormationSpawnGroup"), "Members"));
        }
    }
}
