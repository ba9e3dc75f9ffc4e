using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>Editor sections of a setting; abilities and spawners show them under their own names.</summary>
    internal enum WeaponCategory { Combat, Firing, Projectiles, Handling, Effects }

    /// <summary>How a setting is edited: a number by default, a switch, a list choice, a text, or an on/off toggle.</summary>
    internal enum WeaponValueKind { Number, Bool, Choice, Text, Toggle }

    /// <summary>
    /// A health-based blast edited to a negative percentage heals by that share. The native gate only
    /// lets positive values through, so a signed explosion reports the magnitude to it.
    /// </summary>
    internal static class WeaponSignedPercentage
    {
        private static readonly ConditionalWeakTable<Explosion, object> Negative = new ConditionalWeakTable<Explosion, object>();

        internal static float GateValue(Explosion explosion) =>
            Negative.TryGetValue(explosion, out _) ? Math.Abs(explosion.percentDamage) : explosion.percentDamage;

        internal static bool HasPercentage(Explosion explosion) => explosion != null && GateValue(explosion) > 0f;

        internal static void Set(Explosion explosion, bool negative)
        {
            if (explosion == null) return;
            Negative.Remove(explosion);
            if (negative) Negative.Add(explosion, null);
        }

        internal static void Reset(GameObject root)
        {
            if (root == null) return;
            foreach (Explosion explosion in root.GetComponentsInChildren<Explosion>(true)) Negative.Remove(explosion);
        }
    }

    internal static class WeaponSoundNames
    {
        /// <summary>A sound path is "category/sound", both parts present.</summary>
        internal static bool ValidPath(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            string[] parts = path.Split('/');
            return parts.Length == 2 && parts[0].Length > 0 && parts[1].Length > 0;
        }
    }

    /// <summary>
    /// Pitch and volume of a sound component that has its own float "pitch" and "volume" fields.
    /// Both are multipliers of the values the component was authored with.
    /// </summary>
    internal static class WeaponSoundBinding
    {
        private sealed class Authored { internal float Pitch, Volume; }

        private static readonly ConditionalWeakTable<Component, Authored> Originals = new ConditionalWeakTable<Component, Authored>();

        private static System.Reflection.FieldInfo Field(Component owner, string name)
        {
            System.Reflection.FieldInfo field = owner == null ? null : AccessTools.Field(owner.GetType(), name);
            return field?.FieldType == typeof(float) ? field : null;
        }

        internal static bool Supported(Component owner) => Field(owner, "pitch") != null && Field(owner, "volume") != null;

        /// <summary>An empty or malformed path mutes the sound; a valid one replaces it.</summary>
        internal static void SetSound(Component owner, Action<string> write, string sound) =>
            write?.Invoke(WeaponSoundNames.ValidPath(sound) ? sound : "");

        private static Authored Of(Component owner) => Originals.GetValue(owner, item => new Authored
        {
            Pitch = (float)Field(item, "pitch").GetValue(item),
            Volume = (float)Field(item, "volume").GetValue(item)
        });

        private static float Ratio(float current, float authored) => authored != 0f ? current / authored : 1f;

        internal static float Pitch(Component owner) => Supported(owner) ? Ratio((float)Field(owner, "pitch").GetValue(owner), Of(owner).Pitch) : 1f;

        internal static float Volume(Component owner) => Supported(owner) ? Ratio((float)Field(owner, "volume").GetValue(owner), Of(owner).Volume) : 1f;

        internal static void SetPitch(Component owner, float pitch)
        {
            if (Supported(owner)) Field(owner, "pitch").SetValue(owner, Of(owner).Pitch * Mathf.Clamp(pitch, 0.1f, 3f));
        }

        internal static void SetVolume(Component owner, float volume)
        {
            if (Supported(owner)) Field(owner, "volume").SetValue(owner, Of(owner).Volume * Mathf.Clamp(volume, 0f, 10f));
        }
    }

    /// <summary>The shot direction chosen for a ranged weapon (WeaponShotDirectionRules modes).</summary>
    internal static class WeaponShotDirection
    {
        private sealed class Choice { internal int Mode; }

        private static readonly ConditionalWeakTable<RangeWeapon, Choice> Modes = new ConditionalWeakTable<RangeWeapon, Choice>();

        internal static float Mode(RangeWeapon weapon) => weapon != null && Modes.TryGetValue(weapon, out Choice choice) ? choice.Mode : WeaponShotDirectionRules.Native;

        internal static void Set(RangeWeapon weapon, int mode)
        {
            if (weapon == null) return;
            Modes.Remove(weapon);
            if (mode > WeaponShotDirectionRules.Native && mode < WeaponShotDirectionRules.Names.Length) Modes.Add(weapon, new Choice { Mode = mode });
        }

        /// <summary>Turns the fired projectile, and its velocity, to the chosen direction.</summary>
        internal static void Apply(RangeWeapon weapon, GameObject projectile)
        {
            int mode = (int)Mode(weapon);
            if (mode == WeaponShotDirectionRules.Native || projectile == null) return;
            DataHandler data = weapon.connectedData;
            Rigidbody target = data?.targetMainRig;
            Vector3 toTarget = target != null ? target.position - projectile.transform.position : Vector3.zero;
            Vector3 shoot = projectile.transform.forward;
            Vector3 unit = data?.characterForwardObject != null ? data.characterForwardObject.forward : Vector3.zero;
            if (!WeaponShotDirectionRules.TryResolve(mode, (toTarget.x, toTarget.y, toTarget.z), (shoot.x, shoot.y, shoot.z), (unit.x, unit.y, unit.z),
                target != null, data?.characterForwardObject != null, out var resolved)) return;
            Vector3 direction = new Vector3(resolved.x, resolved.y, resolved.z);
            Quaternion turn = Quaternion.FromToRotation(shoot, direction);
            projectile.transform.rotation = turn * projectile.transform.rotation;
            foreach (Rigidbody body in projectile.GetComponentsInChildren<Rigidbody>()) body.velocity = turn * body.velocity;
        }
    }

    [HarmonyPatch(typeof(RangeWeapon), "SetProjectileStats")]
    internal static class WeaponShotDirectionPatch
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void Postfix(RangeWeapon __instance, GameObject spawnedObject) => WeaponShotDirection.Apply(__instance, spawnedObject);
    }

    /// <summary>
    /// A ranged weapon item gets one colour slot more than its native slots: the projectile. Its
    /// palette colour tints the projectile the weapon shows while loaded and every projectile it
    /// fires; the saved prop data carries it as the last entry.
    /// </summary>
    internal static class WeaponModelColors
    {
        private sealed class Record
        {
            internal int Slot;
            internal int Palette = -1;
            internal bool TeamColor;
            internal Material Selected;
            internal Material Temporary;
            internal readonly List<WeaponProjectileColors> Displays = new List<WeaponProjectileColors>();
        }

        private static readonly ConditionalWeakTable<CharacterItem, Record> Records = new ConditionalWeakTable<CharacterItem, Record>();

        private static Record For(CharacterItem item) => item != null && Records.TryGetValue(item, out Record record) ? record : null;

        private static Record For(RangeWeapon weapon) => weapon != null ? For(weapon.GetComponent<CharacterItem>()) : null;

        internal static void Initialize(WeaponItem item, Team team) => Ensure(item);

        private static Record Ensure(CharacterItem item)
        {
            if (item == null || item.GetComponent<RangeWeapon>() == null) return null;
            Record record = Records.GetValue(item, _ => new Record());
            record.Slot = item.DefaultColors?.Length ?? 0;
            return record;
        }

        private static Material Palette(int index)
        {
            var colors = DM.ContentDatabase.Instance()?.GetUnitEditorColorPalette()?.Colors;
            return colors != null && index >= 0 && index < colors.Length ? colors[index].m_material : null;
        }

        private static void Refresh(Record record)
        {
            record.Displays.RemoveAll(display => display == null);
            Material material = record.Temporary ?? record.Selected;
            foreach (WeaponProjectileColors display in record.Displays)
            {
                if (material == null) display.Restore();
                else if (!display.MatchesTint(material)) display.Tint(display.gameObject, material);
            }
        }

        private static void Attach(Record record, GameObject display)
        {
            if (record == null || display == null) return;
            WeaponProjectileColors colors = display.GetComponent<WeaponProjectileColors>() ?? display.AddComponent<WeaponProjectileColors>();
            if (!record.Displays.Contains(colors)) record.Displays.Add(colors);
            Refresh(record);
        }

        /// <summary>The projectile slot is handled here; native slots are left to the game.</summary>
        internal static bool IndexedColor(CharacterItem item, int submeshIndex, Material materialToSet, int colorIndex, bool hasTeamColor)
        {
            Record record = For(item);
            if (record == null || submeshIndex != record.Slot) return false;
            record.Palette = colorIndex;
            record.TeamColor = hasTeamColor;
            record.Selected = colorIndex < 0 ? null : materialToSet;
            Refresh(record);
            return true;
        }

        /// <summary>The editor's highlight of the projectile slot shows on the projectile; null ends it.</summary>
        internal static bool TemporaryColor(CharacterItem item, int index, Material material)
        {
            Record record = For(item);
            if (record == null || index != record.Slot) return false;
            record.Temporary = material;
            Refresh(record);
            return true;
        }

        /// <summary>Native wrappers keep the material the game chose; the projectile slot has no wrapper.</summary>
        internal static void Select(CharacterItem.RendererMaterialWrapper wrapper, ref Material mat, int paletteIndex, bool teamColor) { }

        /// <summary>Saved data shorter than the native slots plus the projectile slot is padded with "no colour".</summary>
        internal static void PrepareSavedData(CharacterItem item, ref PropItemData propData)
        {
            Record record = For(item);
            if (record == null || propData == null) return;
            int length = record.Slot + 1;
            int[] colors = propData.m_colors ?? Array.Empty<int>();
            bool[] teams = propData.m_isTeamColor ?? Array.Empty<bool>();
            if (colors.Length >= length && teams.Length >= length) return;
            propData = UnitDefaultsData.ClonePropData(propData);
            propData.m_colors = Enumerable.Range(0, Math.Max(length, colors.Length)).Select(index => index < colors.Length ? colors[index] : -1).ToArray();
            propData.m_isTeamColor = Enumerable.Range(0, Math.Max(length, teams.Length)).Select(index => index < teams.Length && teams[index]).ToArray();
        }

        internal static void SavedData(CharacterItem item, PropItemData propData)
        {
            Record record = For(item);
            if (record == null || propData?.m_colors == null || record.Slot >= propData.m_colors.Length) return;
            record.Palette = propData.m_colors[record.Slot];
            record.TeamColor = propData.m_isTeamColor != null && record.Slot < propData.m_isTeamColor.Length && propData.m_isTeamColor[record.Slot];
            record.Selected = Palette(record.Palette);
            Refresh(record);
        }

        /// <summary>The editor's weapon copy gets the projectile slot in its data and shows the saved colour.</summary>
        internal static void CompleteRecord(CharacterItem item, PropItemData propData)
        {
            if (propData == null || (For(item) ?? Ensure(item)) == null) return;
            PropItemData padded = propData;
            PrepareSavedData(item, ref padded);
            propData.m_colors = padded.m_colors;
            propData.m_isTeamColor = padded.m_isTeamColor;
            SavedData(item, propData);
        }

        internal static void Bind(RangeWeapon spawner, GameObject spawned) => Attach(For(spawner), spawned);

        internal static void Loaded(RangeWeapon weapon, GameObject[] displays)
        {
            Record record = For(weapon);
            foreach (GameObject display in displays ?? Array.Empty<GameObject>()) Attach(record, display);
        }

        /// <summary>A fired projectile keeps its colour for its own lifetime, apart from the weapon's displays.</summary>
        internal static void Fired(RangeWeapon weapon, GameObject spawnedObject)
        {
            Record record = For(weapon);
            if (record?.Selected == null || spawnedObject == null) return;
            WeaponProjectileColors colors = spawnedObject.GetComponent<WeaponProjectileColors>() ?? spawnedObject.AddComponent<WeaponProjectileColors>();
            if (!colors.MatchesTint(record.Selected)) colors.Tint(spawnedObject, record.Selected);
        }

        /// <summary>A team change re-reads the slot's palette material and tints the displays again.</summary>
        internal static void TeamChanged(TeamColor component)
        {
            Record record = component != null ? For(component.GetComponentInParent<CharacterItem>()) : null;
            if (record == null || record.Palette < 0) return;
            record.Selected = Palette(record.Palette);
            Refresh(record);
        }
    }
}
