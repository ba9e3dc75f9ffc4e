/*
 * Derives weapon scale from authored scale times per-axis multipliers read from settings keys
 * ending in .x, .y and .z. It also picks the object a ranged weapon spawns.
 */
using System.Linq;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    internal static class WeaponScaleRules
    {
        internal static Vector3 Apply(Vector3 authored, WeaponSlotSettings settings, string prefix)
        {
            return new Vector3(authored.x * Multiplier(settings, prefix + ".x"),
                authored.y * Multiplier(settings, prefix + ".y"),
                authored.z * Multiplier(settings, prefix + ".z"));
        }

        private static float Multiplier(WeaponSlotSettings settings, string key)
        {
            // The last entry with a matching key wins; null settings or values give a multiplier
            // of 1.
            WeaponSettingValue value = settings?.values?.LastOrDefault(item => item?.key == key);
            // Only values from 0.01 to 1000 inclusive are used, and anything else gives 1. For
            // example, 0.005 gives 1 and 2 gives 2, and NaN fails both comparisons so it also
            // gives 1.
            return value == null || !(value.number >= 0.01f) || !(value.number <= 1000f) ? 1f : value.number;
        }
    }

    internal static class WeaponShotAssets
    {
        internal static GameObject Resolve(GameObject weapon, GameObject selected)
        {
            // An explicit selection wins; otherwise the ObjectToSpawn of the first RangeWeapon
            // under the weapon, including inactive ones, is used, or null if there is none.
            return selected != null ? selected : weapon?.GetComponentInChildren<RangeWeapon>(true)?.ObjectToSpawn;
        }
    }
}
