// Stand-in for the BepInEx loader's plug-in API: plug-in attributes, BaseUnityPlugin, Paths, logging and config files.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;

namespace BepInEx
{
    [AttributeUsage(AttributeTargets.Class)]
    public sealed class BepInPlugin : Attribute
    {
        public string GUID { get; }
        public string Name { get; }
        public Version Version { get; }
        public BepInPlugin(string GUID, string Name, string Version)
        {
            this.GUID = GUID;
            this.Name = Name;
            this.Version = System.Version.TryParse(Version, out var v) ? v : new Version(0, 0);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInDependency : Attribute
    {
        [Flags] public enum DependencyFlags { HardDependency = 1, SoftDependency = 2 }
        public string DependencyGUID { get; }
        public DependencyFlags Flags { get; }
        public Version MinimumVersion { get; }
        public BepInDependency(string DependencyGUID, DependencyFlags Flags = DependencyFlags.HardDependency)
        {
            this.DependencyGUID = DependencyGUID;
            this.Flags = Flags;
            MinimumVersion = new Version(0, 0);
        }
        public BepInDependency(string DependencyGUID, string MinimumDependencyVersion) : this(DependencyGUID)
        {
            MinimumVersion = Version.Parse(MinimumDependencyVersion);
        }
    }

    [AttributeUsage(AttributeTargets.Class, AllowMultiple = true)]
    public sealed class BepInProcess : Attribute
    {
        public string ProcessName { get; }
        public BepInProcess(string ProcessName) { this.ProcessName = ProcessName; }
    }

    public class PluginInfo
    {
        public BepInPlugin Metadata { get; internal set; }
        public IEnumerable<BepInDependency> Dependencies { get; internal set; }
        public string Location { get; internal set; }
        public BaseUnityPlugin Instance { get; internal set; }
        public string TypeName { get; internal set; }
        public override string ToString() => Metadata.Name + " " + Metadata.Version;
    }

    public static class Paths
    {
        public static string GameRootPath { get; private set; }
        public static string BepInExRootPath => Path.Combine(GameRootPath, "BepInEx");
        public static string ConfigPath => Path.Combine(BepInExRootPath, "config");
        public static string CachePath => Path.Combine(BepInExRootPath, "cache");
        public static string PluginPath => Path.Combine(BepInExRootPath, "plugins");
        public static string PatcherPluginPath => Path.Combine(BepInExRootPath, "patchers");
        public static string BepInExConfigPath => Path.Combine(ConfigPath, "BepInEx.cfg");
        public static string ManagedPath => Path.Combine(Application.dataPath, "Managed");
        public static string ExecutablePath => Path.Combine(GameRootPath, "TotallyAccurateBattleSimulator.exe");
        /// <summary>
        /// This name is fixed in this stub, where BepInEx reads it from the running executable.
        /// </summary>
        public static string ProcessName => "TotallyAccurateBattleSimulator";
        internal static void SetGameRoot(string root) => GameRootPath = root;
    }

    public abstract class BaseUnityPlugin : MonoBehaviour
    {
        protected BaseUnityPlugin()
        {
            // A class without a BepInPlugin attribute still gets an Info, a logger and a config
            // file named after its type in this stub, where BepInEx throws in this constructor;
            // the Info is also looked up by type name, not by GUID.
            var meta = (BepInPlugin)GetType().GetCustomAttributes(typeof(BepInPlugin), false).FirstOrDefault();
            Info = Bootstrap.Chainloader.PluginInfos.Values.FirstOrDefault(i => i.TypeName == GetType().FullName)
                ?? new PluginInfo { Metadata = meta, Location = GetType().Assembly.Location, TypeName = GetType().FullName, Dependencies = new BepInDependency[0] };
            Info.Instance = this;
            Logger = Logging.Logger.CreateLogSource(meta?.Name ?? GetType().Name);
            Config = new ConfigFile(Path.Combine(Paths.ConfigPath, (meta?.GUID ?? GetType().Name) + ".cfg"), true);
        }
        public PluginInfo Info { get; }
        protected ManualLogSource Logger { get; }
        public ConfigFile Config { get; }
    }
}

namespace BepInEx.Logging
{
    [Flags]
    public enum LogLevel { None = 0, Fatal = 1, Error = 2, Warning = 4, Message = 8, Info = 16, Debug = 32, All = 63 }

    public class ManualLogSource
    {
        public string SourceName { get; }
        public ManualLogSource(string sourceName) { SourceName = sourceName; }
        public void Log(LogLevel level, object data) => Logger.Write(level, SourceName, data);
        public void LogFatal(object data) => Log(LogLevel.Fatal, data);
        public void LogError(object data) => Log(LogLevel.Error, data);
        public void LogWarning(object data) => Log(LogLevel.Warning, data);
        public void LogMessage(object data) => Log(LogLevel.Message, data);
        public void LogInfo(object data) => Log(LogLevel.Info, data);
        public void LogDebug(object data) => Log(LogLevel.Debug, data);
    }

    public static class Logger
    {
        /// <summary>Receives every log line in BepInEx's console form; the host prints it.</summary>
        public static event Action<string> LineWritten;
        public static readonly List<string> Lines = new();
        /// <summary>
        /// Each call returns a new source that no registry keeps, unlike BepInEx, whose Logger
        /// tracks its sources and sends lines to listeners.
        /// </summary>
        public static ManualLogSource CreateLogSource(string sourceName) => new ManualLogSource(sourceName);

        internal static void Write(LogLevel level, string source, object data)
        {
            // The source name is not padded in this stub, while BepInEx's console form
            // right-aligns it in ten characters.
            string line = "[" + level.ToString().PadRight(7) + ":" + source + "] " + data;
            lock (Lines) Lines.Add(line);
            if (LineWritten != null) LineWritten(line); else Console.WriteLine(line);
        }
    }
}

namespace BepInEx.Configuration
{
    public sealed class ConfigDefinition
    {
        public string Section { get; }
        public string Key { get; }
        public ConfigDefinition(string section, string key) { Section = section; Key = key; }
        public override string ToString() => Section + "." + Key;
    }

    public class ConfigDescription
    {
        public string Description { get; }
        public AcceptableValueBase AcceptableValues { get; }
        /// <summary>
        /// The tags are dropped in this stub, where BepInEx keeps them in a Tags property.
        /// </summary>
        public ConfigDescription(string description, AcceptableValueBase acceptableValues = null, params object[] tags)
        {
            Description = description;
            AcceptableValues = acceptableValues;
        }
        public static ConfigDescription Empty { get; } = new ConfigDescription("");
    }

    public abstract class AcceptableValueBase
    {
        public abstract object Clamp(object value);
    }
    public sealed class AcceptableValueRange<T> : AcceptableValueBase where T : IComparable
    {
        public T MinValue { get; }
        public T MaxValue { get; }
        public AcceptableValueRange(T minValue, T maxValue) { MinValue = minValue; MaxValue = maxValue; }
        public override object Clamp(object value)
        {
            var v = (T)value;
            return v.CompareTo(MinValue) < 0 ? MinValue : v.CompareTo(MaxValue) > 0 ? MaxValue : v;
        }
    }

    public abstract class ConfigEntryBase
    {
        public ConfigFile ConfigFile { get; internal set; }
        public ConfigDefinition Definition { get; internal set; }
        public ConfigDescription Description { get; internal set; }
        public abstract object BoxedValue { get; set; }
        public Type SettingType { get; internal set; }
        public object DefaultValue { get; internal set; }
        internal abstract void SetSerialized(string text);
        internal string GetSerialized() => Convert.ToString(BoxedValue, CultureInfo.InvariantCulture);
    }

    public sealed class ConfigEntry<T> : ConfigEntryBase
    {
        private T value;
        public event EventHandler SettingChanged;
        public T Value
        {
            get => value;
            set
            {
                T next = Description?.AcceptableValues != null ? (T)Description.AcceptableValues.Clamp(value) : value;
                if (Equals(this.value, next)) return;
                this.value = next;
                ConfigFile?.Changed();
                SettingChanged?.Invoke(this, EventArgs.Empty);
            }
        }
        public override object BoxedValue { get => value; set => Value = (T)value; }
        /// <summary>
        /// A parsed value is written to the field directly, so it skips the clamp, SettingChanged
        /// and saving, and a failed parse is silently ignored; BepInEx assigns it through
        /// BoxedValue and logs a warning on failure.
        /// </summary>
        internal override void SetSerialized(string text)
        {
            try
            {
                object parsed = typeof(T).IsEnum ? Enum.Parse(typeof(T), text) : Convert.ChangeType(text, typeof(T), CultureInfo.InvariantCulture);
                value = (T)parsed;
            }
            catch (Exception) { }
        }
    }

    /// <summary>A plug-in's settings, kept in a .cfg file of "[Section]" and "Key = Value" lines.</summary>
    public class ConfigFile
    {
        private readonly Dictionary<string, ConfigEntryBase> entries = new();
        private readonly Dictionary<string, string> orphans = new();
        public string ConfigFilePath { get; }
        public bool SaveOnConfigSet { get; set; } = true;
        public event EventHandler ConfigReloaded;

        public ConfigFile(string configPath, bool saveOnInit)
        {
            ConfigFilePath = configPath;
            // saveOnInit is ignored, so no file is written until the first Bind; BepInEx saves at
            // once when the flag is true and the file is missing.
            Reload();
        }

        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, string description) => Bind(section, key, defaultValue, new ConfigDescription(description));
        public ConfigEntry<T> Bind<T>(string section, string key, T defaultValue, ConfigDescription configDescription = null)
        {
            string id = section + "\n" + key;
            if (entries.TryGetValue(id, out ConfigEntryBase existing)) return (ConfigEntry<T>)existing;
            var entry = new ConfigEntry<T> { Definition = new ConfigDefinition(section, key), Description = configDescription, SettingType = typeof(T), DefaultValue = defaultValue };
            entry.BoxedValue = defaultValue;
            if (orphans.TryGetValue(id, out string text)) entry.SetSerialized(text);
            entry.ConfigFile = this;
            entries[id] = entry;
            // Saves on every new binding, even with SaveOnConfigSet off, where BepInEx saves here
            // only when it is on.
            Save();
            return entry;
        }
        public ConfigEntry<T> Bind<T>(ConfigDefinition definition, T defaultValue, ConfigDescription configDescription = null) => Bind(definition.Section, definition.Key, defaultValue, configDescription);
        public IEnumerable<ConfigDefinition> Keys => entries.Values.Select(e => e.Definition);
        public ConfigEntryBase this[string section, string key] => entries[section + "\n" + key];
        public bool TryGetEntry<T>(string section, string key, out ConfigEntry<T> entry)
        {
            entry = entries.TryGetValue(section + "\n" + key, out ConfigEntryBase e) ? e as ConfigEntry<T> : null;
            return entry != null;
        }

        internal void Changed() { if (SaveOnConfigSet) Save(); }

        public void Reload()
        {
            orphans.Clear();
            if (!File.Exists(ConfigFilePath)) return;
            string section = "";
            foreach (string raw in File.ReadAllLines(ConfigFilePath))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                if (line.StartsWith("[") && line.EndsWith("]")) { section = line.Substring(1, line.Length - 2); continue; }
                int eq = line.IndexOf('=');
                if (eq < 0) continue;
                string id = section + "\n" + line.Substring(0, eq).Trim(), value = line.Substring(eq + 1).Trim();
                if (entries.TryGetValue(id, out ConfigEntryBase entry)) entry.SetSerialized(value); else orphans[id] = value;
            }
            ConfigReloaded?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Writes only description lines and key-value lines, without the header and the
        /// setting-type and default-value comments that BepInEx adds to each setting.
        /// </summary>
        public void Save()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(ConfigFilePath));
            var lines = new List<string>();
            foreach (var group in entries.Values.GroupBy(e => e.Definition.Section))
            {
                lines.Add("[" + group.Key + "]");
                foreach (ConfigEntryBase e in group)
                {
                    if (!string.IsNullOrEmpty(e.Description?.Description)) lines.Add("## " + e.Description.Description);
                    lines.Add(e.Definition.Key + " = " + e.GetSerialized());
                }
                lines.Add("");
            }
            File.WriteAllLines(ConfigFilePath, lines);
        }
    }
}
