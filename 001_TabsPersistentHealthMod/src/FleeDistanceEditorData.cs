/*
 * Holds flee-distance editor settings. Effective is the result of Settings.Clone(), or defaults
 * built from DefaultDistance when Settings is null.
 */
namespace Tabs.PersistentHealth.Mod
{
    internal sealed class FleeDistanceEditorData
    {
        internal FleeDistanceSettings Settings;
        internal float DefaultDistance;
        internal FleeDistanceSettings Defaults => new FleeDistanceSettings { distance = DefaultDistance };
        internal FleeDistanceSettings Effective => Settings?.Clone() ?? Defaults;
    }
}
