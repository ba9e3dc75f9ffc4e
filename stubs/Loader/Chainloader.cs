// Stand-in for BepInEx's chainloader: finds plug-in dlls under BepInEx/plugins, orders them by dependency and starts each on its own GameObject.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.Loader;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx.Bootstrap
{
    public static class Chainloader
    {
        private static readonly ManualLogSource Log = Logger.CreateLogSource("BepInEx");
        public static Dictionary<string, PluginInfo> PluginInfos { get; } = new();
        public static List<BaseUnityPlugin> Plugins => PluginInfos.Values.Select(i => i.Instance).Where(p => p).ToList();
        public static GameObject ManagerObject { get; private set; }

        /// <summary>Lays out BepInEx's folders under the game root and loads every plug-in found under BepInEx/plugins.</summary>
        public static void Start(string gameRoot)
        {
            Paths.SetGameRoot(gameRoot);
            Application.GameRoot = gameRoot;
            foreach (string dir in new[] { Paths.PluginPath, Paths.ConfigPath, Paths.CachePath }) Directory.CreateDirectory(dir);
            AssemblyLoadContext.Default.Resolving += (context, name) =>
            {
                string file = Directory.EnumerateFiles(Paths.PluginPath, name.Name + ".dll", SearchOption.AllDirectories).FirstOrDefault();
                return file == null ? null : Load(file);
            };

            var found = new List<(PluginInfo info, Type type)>();
            // Every dll found is loaded to look for plug-in types, and BepInProcess filters are
            // never checked; BepInEx reads types with Mono.Cecil before loading anything.
            foreach (string file in Directory.EnumerateFiles(Paths.PluginPath, "*.dll", SearchOption.AllDirectories).OrderBy(f => f, StringComparer.Ordinal))
            {
                Assembly assembly;
                try { assembly = Load(file); RawInputFeed.Resolve(assembly); }
                catch (Exception error) { Log.LogDebug("Skipping " + file + ": " + error.Message); continue; }
                Type[] types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException error) { types = error.Types.Where(t => t != null).ToArray(); }
                foreach (Type type in types.Where(t => typeof(BaseUnityPlugin).IsAssignableFrom(t) && !t.IsAbstract))
                {
                    var meta = type.GetCustomAttribute<BepInPlugin>();
                    if (meta == null) continue;
                    found.Add((new PluginInfo { Metadata = meta, Location = file, TypeName = type.FullName, Dependencies = type.GetCustomAttributes<BepInDependency>().ToArray() }, type));
                }
            }
            Log.LogMessage(found.Count + " plugins to load");

            // A duplicate GUID keeps the first file in ordinal path order, with no warning, where
            // BepInEx keeps the newest version and logs the one it skips.
            var byGuid = found.GroupBy(f => f.info.Metadata.GUID).ToDictionary(g => g.Key, g => g.First());
            var order = new List<(PluginInfo info, Type type)>();
            var visiting = new HashSet<string>();
            void Visit(string guid)
            {
                if (!byGuid.TryGetValue(guid, out var entry) || order.Contains(entry) || !visiting.Add(guid)) return;
                foreach (BepInDependency dep in entry.info.Dependencies) Visit(dep.DependencyGUID);
                order.Add(entry);
            }
            foreach (string guid in byGuid.Keys.OrderBy(g => g, StringComparer.Ordinal)) Visit(guid);

            ManagerObject = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(ManagerObject);
            foreach (var (info, type) in order)
            {
                string missing = info.Dependencies
                    .Where(d => (d.Flags & BepInDependency.DependencyFlags.HardDependency) != 0)
                    .Where(d => !PluginInfos.TryGetValue(d.DependencyGUID, out PluginInfo dep) || dep.Metadata.Version < d.MinimumVersion)
                    .Select(d => d.DependencyGUID + " (v" + d.MinimumVersion + " or newer)").FirstOrDefault();
                if (missing != null)
                {
                    Log.LogError("Could not load [" + info + "] because it has missing dependencies: " + missing);
                    continue;
                }
                Log.LogInfo("Loading [" + info + "]");
                PluginInfos[info.Metadata.GUID] = info;
                try
                {
                    // Each plug-in gets its own GameObject in this stub, where BepInEx adds every
                    // plug-in as a component of the single manager object.
                    var holder = new GameObject(info.Metadata.Name);
                    UnityEngine.Object.DontDestroyOnLoad(holder);
                    info.Instance = (BaseUnityPlugin)holder.AddComponent(type);
                }
                catch (Exception error)
                {
                    PluginInfos.Remove(info.Metadata.GUID);
                    Log.LogError("Error loading [" + info + "] : " + (error.InnerException ?? error));
                }
            }
            Log.LogMessage("Chainloader startup complete");
        }

        private static Assembly Load(string file)
        {
            string name = AssemblyName.GetAssemblyName(file).Name;
            return AppDomain.CurrentDomain.GetAssemblies().FirstOrDefault(a => a.GetName().Name == name)
                ?? AssemblyLoadContext.Default.LoadFromAssemblyPath(Path.GetFullPath(file));
        }
    }
}
