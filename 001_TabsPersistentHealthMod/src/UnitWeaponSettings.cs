/*
 * Holds per-hand weapon override data and moves it between blueprints, the unit editor and saved
 * JSON. A slot stores the weapon and projectile IDs its overrides belong to, plus keyed number and
 * text values. Clone filters and de-duplicates those values and is used when data passes between
 * owners. UnitWeaponData keeps weak side tables keyed by blueprint, by editor manager and by
 * serialized blueprint. On save, CaptureSerialized stores a copy and ExtendJson appends it to the
 * JSON under a fixed key as parallel arrays. On load, ReadJson parses that key back, and
 * RestoreSerialized or RestoreFileJson moves the result onto the blueprint.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod
{
    /// <summary>
    /// One override: a key naming the setting, with a number and an optional text.
    /// </summary>
    [Serializable]
    public sealed class WeaponSettingValue
    {
        public string key;
        public string text;
        public float number;

        internal WeaponSettingValue Clone() =>
            new() { key = key, text = text, number = number };
    }

    [Serializable]
    public sealed class WeaponSlotSettings
    {
        /// <summary>
        /// The override values; the four IDs below tie them to one weapon asset and one projectile
        /// asset.
        /// </summary>
        public List<WeaponSettingValue> values = new();
        public int weaponMod;
        public int weaponId;
        public int projectileMod;
        public int projectileId;
        internal bool HasValues => values?.Count > 0;

        /// <summary>
        /// Drops null entries, empty keys and numbers that fail FormationMember.Finite, and keeps
        /// the last value for each repeated key in that key's first position. For example, [a=1,
        /// b=2, a=3] becomes [a=3, b=2].
        /// </summary>
        internal WeaponSlotSettings Clone() =>
            new()
            {
                weaponMod = weaponMod,
                weaponId = weaponId,
                projectileMod = projectileMod,
                projectileId = projectileId,
                values = (values ?? new()).Where(value =>
                    value != null && !string.IsNullOrEmpty(value.key) && FormationMember.Finite(value.number)
                ).GroupBy(value => value.key).Select(group => group.Last().Clone()).ToList()
            };

        internal bool Matches(Landfall.TABS.DatabaseID weapon) =>
            weapon == new Landfall.TABS.DatabaseID(weaponMod, weaponId);

        internal bool MatchesProjectile(Landfall.TABS.DatabaseID projectile) =>
            projectile == new Landfall.TABS.DatabaseID(projectileMod, projectileId);

        // Compare fields, never serialized text: Unity can preserve or normalize
        // text differently than a float equality test.
        internal bool SameValues(WeaponSlotSettings other)
        {
            if (other == null || weaponMod != other.weaponMod || weaponId != other.weaponId ||
                projectileMod != other.projectileMod || projectileId != other.projectileId)
                return false;
            // Both sides are cloned first so that filtering and last-wins de-duplication happen
            // before comparing. Each value must then find a match with an equal key, number and
            // text, where null text counts as empty; with unique keys and equal counts this is set
            // equality.
            var left = Clone().values;
            var right = other.Clone().values;
            return left.Count == right.Count && left.All(value => right.Any(candidate =>
                candidate.key == value.key && candidate.number == value.number && (candidate.text ?? "") == (value.text ?? "")));
        }
    }

    [Serializable]
    public sealed class UnitWeaponSettings
    {
        public int version = 1;
        public WeaponSlotSettings right;
        public WeaponSlotSettings left;
        /// <summary>
        /// True when either hand has at least one value.
        /// </summary>
        internal bool HasValues => right?.HasValues == true || left?.HasValues == true;

        /// <summary>
        /// version is not copied, so the clone takes the field's default of 1.
        /// </summary>
        internal UnitWeaponSettings Clone() =>
            new() { right = right?.Clone(), left = left?.Clone() };
    }

    // JsonUtility cannot serialize maps directly. Store one parallel entry each
    // for right/left weapon & projectile identity and for each changed value.
    [Serializable]
    public sealed class SerializedUnitWeapons
    {
        public int version = 1;
        /// <summary>
        /// The four ID arrays hold two entries each, 0 for right and 1 for left, with zeros for a
        /// missing slot. hands, keys, texts and numbers share one index per value.
        /// </summary>
        public int[] weaponMods, weaponIds, projectileMods, projectileIds, hands;
        public string[] keys, texts;
        public float[] numbers;

        internal static SerializedUnitWeapons From(UnitWeaponSettings data)
        {
            var slots = new[] { data.right?.Clone(), data.left?.Clone() };
            // SelectMany's index overload gives hand 0 to right and 1 to left. For example, two
            // right values and one left value give hands [0, 0, 1].
            var entries = slots.SelectMany((slot, hand) => (slot?.values ?? new()).Select(value => new { hand, value })).ToArray();

            // Null text is written as "", so after a round trip it comes back as an empty string
            // rather than null.
            return new()
            {
                weaponMods = slots.Select(slot => slot?.weaponMod ?? 0).ToArray(),
                weaponIds = slots.Select(slot => slot?.weaponId ?? 0).ToArray(),
                projectileMods = slots.Select(slot => slot?.projectileMod ?? 0).ToArray(),
                projectileIds = slots.Select(slot => slot?.projectileId ?? 0).ToArray(),
                hands = entries.Select(entry => entry.hand).ToArray(),
                keys = entries.Select(entry => entry.value.key).ToArray(),
                texts = entries.Select(entry => entry.value.text ?? "").ToArray(),
                numbers = entries.Select(entry => entry.value.number).ToArray()
            };
        }

        internal UnitWeaponSettings Restore()
        {
            var data = new UnitWeaponSettings();
            // Any wrong array shape gives settings with both slots null instead of throwing.
            if (weaponMods?.Length != 2 || weaponIds?.Length != 2 || projectileMods?.Length != 2 ||
                projectileIds?.Length != 2 || hands == null || keys == null || numbers == null)
                return data;

            WeaponSlotSettings[] slots = {
                new()
                {
                    weaponMod = weaponMods[0], weaponId = weaponIds[0],
                    projectileMod = projectileMods[0], projectileId = projectileIds[0]
                },
                new()
                {
                    weaponMod = weaponMods[1], weaponId = weaponIds[1],
                    projectileMod = projectileMods[1], projectileId = projectileIds[1]
                }
            };
            // Uses the shortest of hands, keys and numbers, so extra entries are ignored. A
            // shorter or missing texts array gives null text, and entries whose hand is not 0 or 1
            // are skipped.
            int count = Math.Min(hands.Length, Math.Min(keys.Length, numbers.Length));
            for (int index = 0; index < count; index++)
                if (hands[index] is 0 or 1)
                    slots[hands[index]].values.Add(new WeaponSettingValue
                    {
                        key = keys[index],
                        number = numbers[index],
                        text = texts != null && index < texts.Length ? texts[index] : null
                    });
            // Cloning applies the same filtering and last-wins de-duplication to loaded data.
            data.right = slots[0].Clone();
            data.left = slots[1].Clone();
            return data;
        }
    }

    /// <summary>
    /// ConditionalWeakTable keeps the settings only as long as their blueprint, editor manager or
    /// serialized blueprint is alive, and does not keep those objects alive itself.
    /// </summary>
    internal static class UnitWeaponData
    {
        internal const string JsonKey = "betterTracingWeapons";
        static readonly ConditionalWeakTable<Landfall.TABS.UnitBlueprint, UnitWeaponSettings> Blueprints = new();
        static readonly ConditionalWeakTable<Landfall.TABS.UnitEditor.UnitEditorManager, UnitWeaponSettings> Editors = new();
        static readonly ConditionalWeakTable<Landfall.TABS.SerializedUnitBlueprint, UnitWeaponSettings> Serialized = new();
        /// <summary>
        /// The per-thread snapshot lets ExtendJson find the captured data when it receives a
        /// different serialized object that carries the same ID.
        /// </summary>
        [ThreadStatic] static UnitWeaponSettings s_snapshot;
        [ThreadStatic] static Landfall.TABS.DatabaseID s_snapshotId;

        internal static UnitWeaponSettings Get(Landfall.TABS.UnitBlueprint unit) =>
            unit != null && Blueprints.TryGetValue(unit, out var data) ? data : null;

        /// <summary>
        /// Creates empty settings on the first request for a manager, so the result is never null.
        /// </summary>
        internal static UnitWeaponSettings ForEditor(Landfall.TABS.UnitEditor.UnitEditorManager manager) =>
            Editors.GetValue(manager, _ => new UnitWeaponSettings());

        /// <summary>
        /// Removes first because ConditionalWeakTable.Add throws on an existing key. Null or empty
        /// data leaves the unit with no entry, and stored data is a clone.
        /// </summary>
        internal static void Set(Landfall.TABS.UnitBlueprint unit, UnitWeaponSettings data)
        {
            if (unit == null) return;
            Blueprints.Remove(unit);
            if (data?.HasValues == true) Blueprints.Add(unit, data.Clone());
        }

        internal static void Copy(Landfall.TABS.UnitBlueprint unit, Landfall.TABS.UnitBlueprint source) =>
            Set(unit, Get(source));

        internal static void LoadEditor(
            Landfall.TABS.UnitEditor.UnitEditorManager manager,
            Landfall.TABS.UnitBlueprint unit
        )
        {
            Editors.Remove(manager);
            Editors.Add(manager, Get(unit)?.Clone() ?? new UnitWeaponSettings());
        }

        internal static void ClearEditor(Landfall.TABS.UnitEditor.UnitEditorManager manager) =>
            Editors.Remove(manager);

        /// <summary>
        /// Copies the editor settings to the blueprint, dropping a hand whose stored weapon ID no
        /// longer matches the weapon that hand now holds.
        /// </summary>
        internal static void EditorBlueprint(
            Landfall.TABS.UnitEditor.UnitEditorManager manager,
            Landfall.TABS.UnitBlueprint unit
        )
        {
            var settings = ForEditor(manager).Clone();
            if (settings.right != null && !settings.right.Matches(Id(unit.RightWeapon))) settings.right = null;
            if (settings.left != null && !settings.left.Matches(Id(unit.LeftWeapon))) settings.left = null;
            Set(unit, settings);
        }

        /// <summary>
        /// Prefers the weapon item's ID, then the projectile entity's ID, and otherwise returns a
        /// default DatabaseID.
        /// </summary>
        internal static Landfall.TABS.DatabaseID Id(GameObject asset) =>
            asset?.GetComponent<Landfall.TABS.WeaponItem>()?.Entity?.GUID ??
                asset?.GetComponent<Landfall.TABS.ProjectileEntity>()?.Entity?.GUID ??
                default;

        /// <summary>
        /// Clears any earlier snapshot first, so a unit without overrides cannot pick up another
        /// unit's data.
        /// </summary>
        internal static void CaptureSerialized(Landfall.TABS.UnitBlueprint unit, Landfall.TABS.SerializedUnitBlueprint serialized)
        {
            s_snapshot = null;
            if (serialized == null) return;
            Serialized.Remove(serialized);
            var data = Get(unit);
            if (data?.HasValues != true) return;
            data = data.Clone();
            Serialized.Add(serialized, data);
            s_snapshotId = serialized.m_id;
            s_snapshot = data;
        }

        internal static void ExtendJson(object value, ref string json)
        {
            if (value is not Landfall.TABS.SerializedUnitBlueprint serialized || string.IsNullOrEmpty(json))
                return;
            // Uses the exact table entry when there is one, and otherwise the snapshot if the IDs
            // match. The snapshot is consumed either way.
            UnitWeaponSettings data = Serialized.TryGetValue(serialized, out var exact)
                ? exact : serialized.m_id == s_snapshotId ? s_snapshot : null;
            s_snapshot = null;
            if (data?.HasValues != true) return;
            // The payload goes before the last closing brace. For example, {"a":1} becomes {"a":1,
            // then a new line, the quoted JsonKey, a colon and the payload object, then a new line
            // and the closing brace.
            int end = json.LastIndexOf('}');
            if (end < 0) return;
            json = json.Substring(0, end).TrimEnd() + ",\n\"" + JsonKey + "\":" +
                JsonUtility.ToJson(SerializedUnitWeapons.From(data)) + "\n}";
        }

        internal static void ReadJson(string json, object value)
        {
            if (value is not Landfall.TABS.SerializedUnitBlueprint serialized) return;
            // The old entry is removed first, so JSON without the key, a payload that is not
            // version 1, or a parse error (which is logged) all leave this object with no
            // settings.
            Serialized.Remove(serialized);
            try
            {
                string payload = string.IsNullOrEmpty(json) ? null : UnitFormationData.ExtractPayload(json, JsonKey);
                var raw = payload == null ? null : JsonUtility.FromJson<SerializedUnitWeapons>(payload);
                var data = raw?.version == 1 ? raw.Restore() : null;
                if (data?.HasValues == true) Serialized.Add(serialized, data.Clone());
            }
            catch (Exception exception) { BetterTracingPlugin.LogPluginWarning("Could not read weapon settings: " + exception.Message); }
        }

        internal static void RestoreSerialized(
            Landfall.TABS.SerializedUnitBlueprint serialized,
            Landfall.TABS.UnitBlueprint unit
        ) =>
            Set(unit, serialized != null && Serialized.TryGetValue(serialized, out var data) ? data : null);

        internal static void RestoreFileJson(Landfall.TABS.UnitBlueprint unit, string json)
        {
            // Runs only when the unit has no settings yet and the file's JSON contains the key.
            // The JSON is then parsed as a serialized blueprint whose ID must equal the unit's
            // own.
            if (unit?.Entity == null || Get(unit)?.HasValues == true ||
                string.IsNullOrEmpty(json) || UnitFormationData.ExtractPayload(json, JsonKey) == null)
                return;
            var serialized = JsonUtility.FromJson<Landfall.TABS.SerializedUnitBlueprint>(json);
            if (serialized == null || serialized.m_id != unit.Entity.GUID) return;
            // ReadJson files the result in the side table under this temporary object, and it is
            // read straight back.
            ReadJson(json, serialized);
            if (!Serialized.TryGetValue(serialized, out var data)) return;

            // As in EditorBlueprint, a hand whose stored weapon ID does not match the weapon now
            // held is dropped before the settings are stored.
            var settings = data.Clone();
            if (settings.right != null && !settings.right.Matches(Id(unit.RightWeapon))) settings.right = null;
            if (settings.left != null && !settings.left.Matches(Id(unit.LeftWeapon))) settings.left = null;
            Set(unit, settings);
        }
    }
}
