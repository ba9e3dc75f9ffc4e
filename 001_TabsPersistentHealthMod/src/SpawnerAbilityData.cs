using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using UnityEngine;

namespace Tabs.PersistentHealth.Mod;

internal enum SpawnerSpawnLevel { Ground, Head }

/// <summary>The runtime values of one spawner slot, read from its "a:spawner/*" settings.</summary>
internal sealed class SpawnerAbilitySettings
{
    internal DatabaseID UnitId;
    internal int Count = 1, AliveLimit, TotalLimit, Effect;
    internal float Interval = 5f, UnitInterval, FirstDelay = 5f, SpawnDistance, SpawnSpread, Facing;
    internal float Health = 1f, Damage = 1f, Speed = 1f, Size = 1f;
    internal float EffectSize = 1f, EffectDuration = 2f, EffectSpeed = 1f, EffectHeight;
    internal SpawnerSpawnLevel SpawnLevel;

    internal bool HasMultipliers => Health != 1f || Damage != 1f || Speed != 1f || Size != 1f;

    internal static bool TryParseUnit(string text, out DatabaseID id)
    {
        id = default;
        string[] parts = (text ?? "").Split(':');
        if (parts.Length != 2 || !int.TryParse(parts[0], NumberStyles.Integer, CultureInfo.InvariantCulture, out int mod)
            || !int.TryParse(parts[1], NumberStyles.Integer, CultureInfo.InvariantCulture, out int unit) || unit == 0) return false;
        id = new DatabaseID(mod, unit);
        return true;
    }

    internal static string UnitText(DatabaseID id) =>
        id.m_modID.ToString(CultureInfo.InvariantCulture) + ":" + id.m_ID.ToString(CultureInfo.InvariantCulture);

    /// <summary>Null when the slot names no unit; values outside the editor's ranges are clamped.</summary>
    internal static SpawnerAbilitySettings From(WeaponSlotSettings slot)
    {
        var values = (slot?.values ?? new List<WeaponSettingValue>()).Where(value => value?.key != null).GroupBy(value => value.key).ToDictionary(group => group.Key, group => group.Last());
        if (!values.TryGetValue("a:spawner/unit", out var unit) || !TryParseUnit(unit.text, out DatabaseID id)) return null;
        float Number(string key, float fallback, float min, float max) =>
            values.TryGetValue("a:spawner/" + key, out var value) && FormationMember.Finite(value.number) ? Mathf.Clamp(value.number, min, max) : fallback;
        return new SpawnerAbilitySettings
        {
            UnitId = id,
            Count = Mathf.RoundToInt(Number("count", 1f, 1f, 50f)),
            AliveLimit = Mathf.RoundToInt(Number("aliveLimit", 0f, 0f, 500f)),
            TotalLimit = Mathf.RoundToInt(Number("totalLimit", 0f, 0f, 10000f)),
            Interval = Number("interval", 5f, 0.25f, 60f),
            UnitInterval = Number("unitInterval", 0f, 0f, 60f),
            FirstDelay = Number("firstDelay", 5f, 0f, 3600f),
            SpawnLevel = Number("level", 0f, 0f, 1f) >= .5f ? SpawnerSpawnLevel.Head : SpawnerSpawnLevel.Ground,
            SpawnDistance = Number("distance", 0f, 0f, 100f),
            SpawnSpread = Number("spread", 0f, 0f, 50f),
            Facing = Number("facing", 0f, -180f, 180f),
            Health = Number("health", 1f, 0.01f, 100f),
            Damage = Number("damage", 1f, -100f, 100f),
            Speed = Number("speed", 1f, 0f, 100f),
            Size = Number("size", 1f, 0.01f, 100f),
            Effect = Mathf.RoundToInt(Number("effect", 0f, 0f, SpawnerEffectOptions.Labels.Length - 1)),
            EffectSize = Number("effectSize", 1f, 0.1f, 10f),
            EffectDuration = Number("effectDuration", 2f, 0.1f, 30f),
            EffectSpeed = Number("effectSpeed", 1f, 0.1f, 5f),
            EffectHeight = Number("effectHeight", 0f, -10f, 10f)
        };
    }

    /// <summary>Multiplies the summon's copy; a damage of zero counts as 0.01 so the sign stays meaningful.</summary>
    internal void ApplyMultipliers(UnitBlueprint blueprint)
    {
        blueprint.health *= Health;
        blueprint.damageMultiplier *= Damage == 0f ? 0.01f : Damage;
        blueprint.movementSpeedMuiltiplier *= Speed;
        blueprint.sizeMultiplier *= Size;
    }

    /// <summary>
    /// The facing used for placement, flattened: the reference facing, or the unit's forward when
    /// the body is locked flat or the reference points straight up or down.
    /// </summary>
    internal static Vector3 FlatForward(Vector3 reference, Vector3 unitForward, bool flatPlaneLocked)
    {
        foreach (Vector3 candidate in flatPlaneLocked ? new[] { unitForward, reference } : new[] { reference, unitForward })
        {
            Vector3 flat = new Vector3(candidate.x, 0f, candidate.z);
            if (flat.sqrMagnitude > 0.0001f && TracingGeometry.IsFinite(flat)) return flat.normalized;
        }
        return Vector3.forward;
    }
}

/// <summary>
/// Wave timing of one spawner. The clock runs during the day only; each wave starts Count units,
/// Unit interval apart, and the next wave starts no sooner than Interval after the last and not
/// before the last wave has finished. Limits pause spawning without losing queued units.
/// </summary>
internal sealed class SpawnerSchedule
{
    private readonly SpawnerAbilitySettings _settings;
    private float _clock, _nextWave, _nextUnit;
    private int _queued, _spawned;
    private bool _day;

    internal SpawnerSchedule(SpawnerAbilitySettings settings)
    {
        _settings = settings;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    internal int Advance(bool dayTime, bool local, float deltaTime, int alive)
    {
        if (!dayTime)
        {
            // Night resets the day: queued units are dropped and the first delay applies again.
            _day = false;
            _queued = 0;
            return 0;
        }
        if (!_day)
        {
            _day = true;
            _clock = 0f;
            _nextWave = _settings.FirstDelay;
        }
        _clock += FormationMember.Finite(deltaTime) ? Math.Max(0f, deltaTime) : 0f;
        if (!local) return 0;
        int starts = 0;
        for (int guard = 0; guard < 1000; guard++)
        {
            bool room = (_settings.AliveLimit <= 0 || alive + starts < _settings.AliveLimit)
                && (_settings.TotalLimit <= 0 || _spawned + starts < _settings.TotalLimit);
            if (_queued > 0 && _clock >= _nextUnit && room)
            {
                starts++;
                _queued--;
                _nextUnit += _settings.UnitInterval;
                continue;
            }
            if (_queued == 0 && _clock >= _nextWave && room)
            {
                _queued = Math.Max(1, _settings.Count);
                _nextUnit = _nextWave;
                _nextWave = Math.Max(_nextWave + _settings.Interval, _nextWave + _settings.UnitInterval * (_queued - 1));
                continue;
            }
            break;
        }
        return starts;
    }

    internal void RecordSpawn() => _spawned++;
}

/// <summary>The multiplied copy of the summoned unit; destroyed once its spawner and every summon made from it are gone.</summary>
internal sealed class SpawnerBlueprintLease
{
    private UnitBlueprint _blueprint;
    private int _users = 1;

    internal SpawnerBlueprintLease(UnitBlueprint blueprint)
    {
        _blueprint = blueprint;
    }

    internal void Acquire()
    {
        if (_blueprint != null) _users++;
    }

    internal void Release()
    {
        if (_blueprint == null || --_users > 0) return;
        UnityEngine.Object.Destroy(_blueprint);
        _blueprint = null;
    }
}

internal sealed class SpawnerSummonRecipe : MonoBehaviour
{
    private SpawnerBlueprintLease _lease;

    internal void Bind(SpawnerBlueprintLease lease)
    {
        _lease?.Release();
        _lease = lease;
        _lease?.Acquire();
    }

    private void OnDestroy()
    {
        _lease?.Release();
        _lease = null;
    }
}

internal static class SpawnerEffectOptions
{
    /// <summary>Index 0 shows nothing; 1 replays the summon's own placement effect.</summary>
    internal static readonly string[] Labels = { "OFF", "PLACEMENT" };
}

internal static class SpawnerSpawnEffects
{
    /// <summary>
    /// Copies the summon's native placement effect (still present until the end of the frame) to
    /// the summon's position, sized, raised, sped up and removed after the chosen duration.
    /// </summary>
    internal static void Play(Unit spawned, SpawnerAbilitySettings settings)
    {
        if (spawned == null || settings == null || settings.Effect != 1) return;
        PlacementSpawnEffects native = spawned.GetComponentInChildren<PlacementSpawnEffects>(true);
        if (native == null) return;
        float scale = Mathf.Max(Mathf.Abs(spawned.transform.lossyScale.x), 0.01f);
        GameObject effect = UnityEngine.Object.Instantiate(native.gameObject, spawned.transform.position + Vector3.up * settings.EffectHeight * scale, spawned.transform.rotation);
        effect.transform.localScale = native.transform.lossyScale * settings.EffectSize;
        foreach (ParticleSystem system in effect.GetComponentsInChildren<ParticleSystem>(true))
        {
            var main = system.main;
            main.simulationSpeed = settings.EffectSpeed;
        }
        UnityEngine.Object.Destroy(effect, settings.EffectDuration);
    }
}

internal static class SpawnerAbilityRegistry
{
    /// <summary>A spawner ability is an ability prop that carries the spawner behaviour.</summary>
    internal static bool IsSpawner(CharacterItem item) =>
        item != null && item.GetComponentInChildren<SpawnerAbilityBehaviour>(true) != null;

    /// <summary>Part 001's own spawner ability; unit files name it in their ability slots.</summary>
    internal static readonly DatabaseID Id = new DatabaseID(-4, 1);

    /// <summary>Adds the spawner ability prop to the content's assets once, kept across scenes, so the creator lists it and units load it.</summary>
    internal static void Register(DM.ContentDatabase database)
    {
        var assets = (Dictionary<DatabaseID, UnityEngine.Object>)AccessTools.Field(typeof(DM.AssetLoader), "m_nonStreamableAssets").GetValue(database.AssetLoader);
        if (assets.ContainsKey(Id)) return;
        var prop = new GameObject("Spawner");
        UnityEngine.Object.DontDestroyOnLoad(prop);
        AccessTools.Field(typeof(CharacterItem), "m_entity").SetValue(prop.AddComponent<SpecialAbility>(), new DatabaseEntity(Id, "Spawner"));
        prop.AddComponent<SpawnerAbilityBehaviour>();
        assets.Add(Id, prop);
    }
}

/// <summary>
/// Spawner settings live in the unit's ability settings; this keeps them with the unit across the
/// editor, blueprint copies and saves. Saves carry them as an entry of StayCombatFix's extended
/// data, the way the balance value is saved.
/// </summary>
internal static class SpawnerAbilityData
{
    private const string SaveKey = "BetterTracing.SpawnerAbilities";
    [ThreadStatic] private static string s_pending;

    private static IEnumerable<int> SpawnerSlots(UnitBlueprint unit)
    {
        GameObject[] assets = unit?.objectsToSpawnAsChildren ?? Array.Empty<GameObject>();
        for (int slot = 0; slot < assets.Length; slot++)
            if (assets[slot] != null && SpawnerAbilityRegistry.IsSpawner(assets[slot].GetComponent<CharacterItem>())) yield return slot;
    }

    /// <summary>The settings of the owner's n-th spawner ability, in the blueprint's ability order.</summary>
    internal static bool TryGetRuntimeSettings(UnitBlueprint unit, int spawnerIndex, out SpawnerAbilitySettings settings)
    {
        settings = null;
        int slot = SpawnerSlots(unit).Skip(spawnerIndex).DefaultIfEmpty(-1).First();
        if (slot < 0) return false;
        settings = SpawnerAbilitySettings.From(UnitAbilityData.Get(unit)?.At(slot, UnitAbilityData.Id(unit.objectsToSpawnAsChildren[slot])));
        return settings != null;
    }

    internal static void Copy(UnitBlueprint unit, UnitBlueprint source)
    {
        if (unit != null && source != null && unit != source && UnitAbilityData.Get(source) != null) UnitAbilityData.Copy(unit, source);
    }

    /// <summary>Each equipped ability has a slot for its own id, so a newly equipped spawner starts with its defaults.</summary>
    internal static void EnsureEquippedState(UnitEditorManager manager)
    {
        UnitAbilitySettings settings = UnitAbilityData.ForEditor(manager);
        var equipped = UnitAbilityRuntime.Equipped(manager);
        for (int index = 0; index < equipped.Count; index++)
        {
            DatabaseID id = UnitAbilityData.Id(equipped[index].prop != null ? equipped[index].prop.gameObject : null);
            while (settings.slots.Count <= index) settings.slots.Add(null);
            if (settings.slots[index] == null || !settings.slots[index].Matches(id))
                settings.slots[index] = new WeaponSlotSettings { weaponMod = id.m_modID, weaponId = id.m_ID };
        }
    }

    internal static void CaptureEditorBlueprint(UnitEditorManager manager, UnitBlueprint unit)
    {
        if (manager != null && unit != null) UnitAbilityData.Set(unit, UnitAbilityData.ForEditor(manager));
    }

    internal static void RestoreEditorBlueprint(UnitEditorManager manager, UnitBlueprint unit)
    {
        if (manager == null) return;
        UnitAbilitySettings settings = UnitAbilityData.ForEditor(manager);
        settings.slots = UnitAbilityData.Get(unit)?.Clone().slots ?? new List<WeaponSlotSettings>();
    }

    /// <summary>Only slots that name a summon are saved; the next extended save on this thread takes them.</summary>
    internal static void CaptureForSerialization(UnitBlueprint unit)
    {
        s_pending = null;
        UnitAbilitySettings settings = UnitAbilityData.Get(unit)?.Clone();
        if (settings == null) return;
        HashSet<int> spawners = new HashSet<int>(SpawnerSlots(unit));
        for (int slot = 0; slot < settings.slots.Count; slot++)
            if (!spawners.Contains(slot)) settings.slots[slot] = new WeaponSlotSettings();
        if (settings.HasValues) s_pending = JsonUtility.ToJson(settings);
    }

    internal static void AddToExtendedSave(object obj)
    {
        if (s_pending == null || obj == null || obj.GetType().FullName != "StayCombatFix.UnitMarker.ExtraSerializedUnit") return;
        try { AccessTools.Method(obj.GetType(), "AddData", new[] { typeof(string), typeof(string) })?.Invoke(obj, new object[] { SaveKey, s_pending }); }
        finally { s_pending = null; }
    }

    internal static void RestoreFromExtendedSave(SerializedUnitBlueprint data, UnitBlueprint unit)
    {
        if (data == null || unit == null || data.GetType().FullName != "StayCombatFix.UnitMarker.ExtraSerializedUnit") return;
        if (!(AccessTools.Field(data.GetType(), "extraFieldNames")?.GetValue(data) is IList<string> names)
            || !(AccessTools.Field(data.GetType(), "extraFieldValues")?.GetValue(data) is IList<string> values)) return;
        for (int index = Math.Min(names.Count, values.Count) - 1; index >= 0; index--)
        {
            if (names[index] != SaveKey) continue;
            try
            {
                UnitAbilitySettings saved = JsonUtility.FromJson<UnitAbilitySettings>(values[index]);
                UnitAbilitySettings merged = UnitAbilityData.Get(unit)?.Clone() ?? new UnitAbilitySettings();
                for (int slot = 0; slot < (saved?.slots?.Count ?? 0); slot++)
                {
                    if (saved.slots[slot]?.HasValues != true) continue;
                    while (merged.slots.Count <= slot) merged.slots.Add(null);
                    merged.slots[slot] = saved.slots[slot];
                }
                UnitAbilityData.Set(unit, merged);
            }
            catch (Exception error) { BetterTracingPlugin.LogPluginWarning("Could not read spawner settings: " + error.Message); }
            return;
        }
    }
}

/// <summary>
/// The summoned unit is picked on the native rider list. While such a request is open, a pick
/// there goes to the spawner slot instead of the rider, and leaving the list ends the request.
/// </summary>
internal static class SpawnerAbilityEditor
{
    private sealed class Request
    {
        internal UnitEditorManager Manager;
        internal int Slot;
        internal string ReturnPage;
    }

    private static Request s_request;

    /// <summary>Opens the rider list for a spawner slot; the page to return to is where the editor was.</summary>
    internal static void Begin(UnitEditorManager manager, int slot, string returnPage)
    {
        if (manager?.UIManager == null) return;
        manager.UIManager.ShowRiders();
        s_request = new Request { Manager = manager, Slot = slot, ReturnPage = returnPage };
    }

    internal static bool TrySelect(UnitEditorRiderSelectCell cell)
    {
        Request request = s_request;
        if (request == null || cell == null) return false;
        DatabaseID id = cell.unit?.Entity?.GUID ?? default;
        if (id.m_ID == 0) return true;
        EnsureSlot(request).values.RemoveAll(value => value?.key == "a:spawner/unit");
        EnsureSlot(request).values.Add(new WeaponSettingValue { key = "a:spawner/unit", text = SpawnerAbilitySettings.UnitText(id) });
        return CancelAndReturn();
    }

    private static WeaponSlotSettings EnsureSlot(Request request)
    {
        SpawnerAbilityData.EnsureEquippedState(request.Manager);
        UnitAbilitySettings settings = UnitAbilityData.ForEditor(request.Manager);
        while (settings.slots.Count <= request.Slot) settings.slots.Add(new WeaponSlotSettings());
        return settings.slots[request.Slot] ??= new WeaponSlotSettings();
    }

    internal static bool CancelAndReturn()
    {
        Request request = s_request;
        if (request == null) return false;
        s_request = null;
        if (request.Manager != null && request.Manager.UIManager != null && !string.IsNullOrEmpty(request.ReturnPage))
            request.Manager.UIManager.NavigateToPage(request.ReturnPage);
        return true;
    }

    internal static void CancelIfOpen() => s_request = null;

    internal static void CancelWhenNavigatingAway(string pageName)
    {
        // The list itself never navigates, so any page change leaves it.
        if (!string.IsNullOrEmpty(pageName)) s_request = null;
    }
}
