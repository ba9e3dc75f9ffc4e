// Stand-in for the game's content database and content types (DM, Landfall.TABS ids/entities/items, Workshop).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using DM;
using Landfall.TABS.Workshop;
using UnityEngine;

namespace Landfall.TABS
{
    [Serializable]
    public struct DatabaseID : IEquatable<DatabaseID>
    {
        public int m_modID;
        public int m_ID;
        public DatabaseID(int modID, int id) { m_modID = modID; m_ID = id; }
        public bool IsValid => m_ID != 0;
        public bool Equals(DatabaseID other) => m_modID == other.m_modID && m_ID == other.m_ID;
        public override bool Equals(object obj) => obj is DatabaseID other && Equals(other);
        public override int GetHashCode() => m_modID * 397 ^ m_ID;
        public static bool operator ==(DatabaseID a, DatabaseID b) => a.Equals(b);
        public static bool operator !=(DatabaseID a, DatabaseID b) => !a.Equals(b);
        public override string ToString() => m_modID + "_" + m_ID;
    }

    [Serializable]
    public class DatabaseEntity
    {
        public DatabaseID GUID;
        public string Name;
        public string UnlockKey;
        private Sprite m_spriteIcon;

        public DatabaseEntity() { }
        public DatabaseEntity(DatabaseID id, string name) { GUID = id; Name = name; }
        public DatabaseEntity ShallowCopy() => (DatabaseEntity)MemberwiseClone();
        public void SetSpriteIcon(Sprite icon) => m_spriteIcon = icon;
        public Sprite GetSpriteIcon() => m_spriteIcon;
        public void GetSpriteIconAsync(Action<Sprite> onLoaded) => onLoaded?.Invoke(m_spriteIcon);
        public void SetUnlockKey(string key) => UnlockKey = key;
        public void GenerateNewID() => GUID = new DatabaseID(GUID.m_modID, Guid.NewGuid().GetHashCode() & int.MaxValue | 1);
    }

    [Serializable]
    public class FactionColor
    {
        public Color m_color = Color.white;
    }

    public class CustomFactionColorDatabase
    {
        public FactionColor[] CustomFacionColors = { new FactionColor() };
    }

    [Serializable]
    public class ColorPaletteEntry
    {
        public Material m_material;
    }

    public class ColorPalette
    {
        public ColorPaletteEntry[] Colors = Array.Empty<ColorPaletteEntry>();
    }

    [Serializable]
    public class SerializedFaction
    {
        public DatabaseID m_id;
        public string m_name;
        public int m_modID;
        public bool m_isCustom;
        public DatabaseID[] units;
    }

    public class Faction : ScriptableObject
    {
        public DatabaseEntity Entity = new DatabaseEntity();
        public UnitBlueprint[] Units = Array.Empty<UnitBlueprint>();
        public bool m_displayFaction = true;
        public bool IsCustom;
        public int modID = -1;
        public int index;
        public Sprite FactionIcon;
        public FactionColor CustomFactionColor;

        public void Init(DatabaseID id) { Entity = new DatabaseEntity(id, name); }
        public UnitBlueprint[] GetRearrangedUnits() => Units.Where(u => u).ToArray();

        public SerializedFaction Serialize() => new SerializedFaction
        {
            m_id = Entity.GUID, m_name = Entity.Name, m_modID = modID, m_isCustom = IsCustom,
            units = Units.Where(u => u && u.Entity != null).Select(u => u.Entity.GUID).ToArray(),
        };
    }

    [Serializable]
    public class PropItemData
    {
        public int[] m_colors = Array.Empty<int>();
        public bool[] m_isTeamColor = Array.Empty<bool>();
        public float m_scale = 1f;
    }

    [Serializable]
    public class SerializedUnitBlueprint
    {
        public DatabaseID m_id;
        public string m_name;
        public string m_icon;
        public DatabaseID m_faction;
        public DatabaseID m_unitBase;
        public float health = 100f;
        public float m_sizeMultiplier = 1f;
        public float m_massMultiplier = 1f;
        public float m_movementSpeedMuiltiplier = 1f;
        public float m_attackSpeedMultiplier = 1f;
        public float m_damageMultiplier = 1f;
        public DatabaseID m_rightWeapon;
        public DatabaseID m_leftWeapon;
        public DatabaseID m_rightProjectile;
        public DatabaseID m_leftProjectile;
        public DatabaseID[] m_props = Array.Empty<DatabaseID>();
        public PropItemData[] m_propData = Array.Empty<PropItemData>();
        public DatabaseID[] m_abilities = Array.Empty<DatabaseID>();
        public DatabaseID m_rider;
        public string[] m_movementTypes = Array.Empty<string>();
        public string m_targetingType;
        public bool useCustomCost;
        public int customCost;
    }

    /// <summary>Unit editor item (clothing, weapon, ability) with recolourable renderers.</summary>
    public class CharacterItem : MonoBehaviour
    {
        [Serializable]
        public class RendererMaterialWrapper
        {
            public Renderer renderer;
            public int m_submeshIndex;
            public int m_paletteIndex = -1;
            public bool m_hasTeamColor;

            [MethodImpl(MethodImplOptions.NoInlining)]
            public void SetMaterial(Material mat, int paletteIndex, bool teamColor)
            {
                m_paletteIndex = paletteIndex;
                m_hasTeamColor = teamColor;
                if (!renderer || !mat) return;
                Material[] materials = renderer.sharedMaterials;
                if (m_submeshIndex >= 0 && m_submeshIndex < materials.Length) { materials[m_submeshIndex] = mat; renderer.sharedMaterials = materials; }
            }
        }

        [SerializeField] private DatabaseEntity m_entity = new DatabaseEntity();
        public RendererMaterialWrapper[] DefaultColors = Array.Empty<RendererMaterialWrapper>();
        public PropItemData PropData { get; private set; }
        private readonly Dictionary<int, Material> temporary = new Dictionary<int, Material>();

        public DatabaseEntity Entity => m_entity;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetMaterialViaIndexer(int submeshIndex, Material materialToSet, int colorIndex, bool hasTeamColor)
        {
            if (submeshIndex >= 0 && submeshIndex < DefaultColors.Length) DefaultColors[submeshIndex]?.SetMaterial(materialToSet, colorIndex, hasTeamColor);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetTemporaryMaterial(Material mat, int index) => temporary[index] = mat;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ResetTemporaryMaterial(int index) => temporary.Remove(index);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SetPropData(PropItemData propData)
        {
            PropData = propData;
            if (propData == null) return;
            ColorPaletteEntry[] palette = ContentDatabase.Instance().GetUnitEditorColorPalette().Colors;
            for (int i = 0; i < propData.m_colors.Length && i < DefaultColors.Length; i++)
            {
                int color = propData.m_colors[i];
                Material material = color >= 0 && color < palette.Length ? palette[color].m_material : null;
                bool team = i < propData.m_isTeamColor.Length && propData.m_isTeamColor[i];
                SetMaterialViaIndexer(i, material, color, team);
            }
        }
    }

    public class WeaponItem : CharacterItem
    {
        public Team Team { get; private set; }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize(Team team) => Team = team;
    }

    public class MapAsset : ScriptableObject
    {
        public enum MapType { Standard, Campaign, Secret, Simulation }
        [SerializeField] private DatabaseEntity m_entity = new DatabaseEntity();
        public string MapName;
        public bool m_isSecret;
        public MapType m_MapType;
        public int m_mapIndex;
        public DatabaseEntity Entity => m_entity;
    }

    /// <summary>The game's content file format: JSON text in UTF-8 bytes.</summary>
    public static class DatabaseSerializer
    {
        public static byte[] Serialize<T>(T value) => Encoding.UTF8.GetBytes(JsonUtility.ToJson(value, true));
        public static T Deserialize<T>(byte[] bytes) => JsonUtility.FromJson<T>(Encoding.UTF8.GetString(bytes));
    }
}

namespace Landfall.TABS.Workshop
{
    public static class CustomContentFilePaths
    {
        public const string FileEndingUnit = ".unit";
        public const string FileEndingFaction = ".TABSFaction";
        public static string ContentRoot => Path.Combine(Application.persistentDataPath, "CustomContent");
        public static string UnitDirectoryPath => Path.Combine(ContentRoot, "Units");
        public static string FactionDirectoryPath => Path.Combine(ContentRoot, "Factions");
    }

    /// <summary>Reads the user's saved units and factions from the custom content folders.</summary>
    public class LocalCustomContentLoader
    {
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void SearchForLocalCustomContent()
        {
            ContentDatabase database = ContentDatabase.Instance();
            if (Directory.Exists(CustomContentFilePaths.UnitDirectoryPath))
                foreach (string file in Directory.GetFiles(CustomContentFilePaths.UnitDirectoryPath, "*" + CustomContentFilePaths.FileEndingUnit, SearchOption.AllDirectories))
                {
                    try
                    {
                        var serialized = DatabaseSerializer.Deserialize<SerializedUnitBlueprint>(File.ReadAllBytes(file));
                        UnitBlueprint unit = UnitBlueprint.DeserializedUnit(serialized, database.AssetLoader, database.LandfallContentDatabase);
                        unit?.SetCustomUnit(0, file);
                        if (unit) database.AddUserUnitBlueprint(unit);
                    }
                    catch (Exception error) { Debug.LogWarning("Could not load custom unit " + file + ": " + error.Message); }
                }
            if (Directory.Exists(CustomContentFilePaths.FactionDirectoryPath))
                foreach (string file in Directory.GetFiles(CustomContentFilePaths.FactionDirectoryPath, "*" + CustomContentFilePaths.FileEndingFaction, SearchOption.AllDirectories))
                {
                    try { database.AddUserFaction(DatabaseSerializer.Deserialize<SerializedFaction>(File.ReadAllBytes(file))); }
                    catch (Exception error) { Debug.LogWarning("Could not load custom faction " + file + ": " + error.Message); }
                }
        }
    }
}

namespace DM
{
    using Landfall.TABS;

    /// <summary>Assets by id (weapons, props, projectiles, abilities, unit bases).</summary>
    public class AssetLoader
    {
        private Dictionary<DatabaseID, UnityEngine.Object> m_nonStreamableAssets = new Dictionary<DatabaseID, UnityEngine.Object>();

        public void AddAsset(DatabaseID id, UnityEngine.Object asset) => m_nonStreamableAssets[id] = asset;
        public T LoadAsset<T>(DatabaseID id) where T : UnityEngine.Object => m_nonStreamableAssets.TryGetValue(id, out UnityEngine.Object asset) ? asset as T : null;
        public IEnumerable<UnityEngine.Object> AllAssets => m_nonStreamableAssets.Values;
    }

    /// <summary>The game's built-in content.</summary>
    public class LandfallContentDatabase
    {
        private Dictionary<DatabaseID, GameObject> m_unitBases = new Dictionary<DatabaseID, GameObject>();
        private Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        private Dictionary<DatabaseID, Faction> m_factions = new Dictionary<DatabaseID, Faction>();
        private Dictionary<DatabaseID, MapAsset> m_maps = new Dictionary<DatabaseID, MapAsset>();
        private Dictionary<DatabaseID, GameObject> m_combatMoves = new Dictionary<DatabaseID, GameObject>();
        private Dictionary<DatabaseID, GameObject> m_projectiles = new Dictionary<DatabaseID, GameObject>();

        public IEnumerable<UnitBlueprint> Units => m_unitBlueprints.Values;
        public IEnumerable<UnitBlueprint> GetUnitBlueprints() => m_unitBlueprints.Values;
        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => m_unitBlueprints.TryGetValue(id, out UnitBlueprint unit) ? unit : null;
        public GameObject GetUnitBase(DatabaseID id) => m_unitBases.TryGetValue(id, out GameObject unitBase) ? unitBase : null;
        public IEnumerable<GameObject> GetUnitBases() => m_unitBases.Values;
        public IEnumerable<Faction> GetFactions() => m_factions.Values;
        public IEnumerable<MapAsset> GetMapAssets() => m_maps.Values;
        public IEnumerable<GameObject> GetProjectiles() => m_projectiles.Values;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public MapAsset GetMapAsset(DatabaseID id) => m_maps.TryGetValue(id, out MapAsset map) ? map : null;

        public GameObject GetCombatMove(DatabaseID id) => m_combatMoves.TryGetValue(id, out GameObject move) ? move : null;

        public void AddUnitBase(DatabaseID id, GameObject unitBase) => m_unitBases[id] = unitBase;
        public void AddUnitBlueprint(DatabaseID id, UnitBlueprint unit) => m_unitBlueprints[id] = unit;
        public void AddFaction(DatabaseID id, Faction faction) => m_factions[id] = faction;
        public void AddMapAsset(DatabaseID id, MapAsset map) => m_maps[id] = map;
        public void AddCombatMove(DatabaseID id, GameObject move) => m_combatMoves[id] = move;
        public void AddProjectile(DatabaseID id, GameObject projectile) => m_projectiles[id] = projectile;
    }

    /// <summary>Units and factions the player made (custom content).</summary>
    public class UserContentDatabase
    {
        private readonly Dictionary<DatabaseID, UnitBlueprint> m_unitBlueprints = new Dictionary<DatabaseID, UnitBlueprint>();
        private readonly Dictionary<DatabaseID, Faction> m_factions = new Dictionary<DatabaseID, Faction>();

        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => m_unitBlueprints.TryGetValue(id, out UnitBlueprint unit) ? unit : null;
        public IEnumerable<UnitBlueprint> GetUnitBlueprints() => m_unitBlueprints.Values;
        public IEnumerable<Faction> GetFactions() => m_factions.Values;
        public void AddUnitBlueprint(DatabaseID id, UnitBlueprint unit) => m_unitBlueprints[id] = unit;
        public void AddFaction(DatabaseID id, Faction faction) => m_factions[id] = faction;
    }

    /// <summary>Single entry point to all content: built-in, assets and user content.</summary>
    public class ContentDatabase
    {
        private static ContentDatabase instance;

        public LandfallContentDatabase LandfallContentDatabase { get; } = new LandfallContentDatabase();
        public UserContentDatabase UserContentDatabase { get; } = new UserContentDatabase();
        public AssetLoader AssetLoader { get; } = new AssetLoader();
        public ColorPalette UnitEditorColorPalette { get; set; } = new ColorPalette();
        public CustomFactionColorDatabase CustomFactionColors { get; set; } = new CustomFactionColorDatabase();
        public List<Sprite> FactionIcons { get; } = new List<Sprite>();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public static ContentDatabase Instance() => instance ??= new ContentDatabase();

        [MethodImpl(MethodImplOptions.NoInlining)]
        public UnitBlueprint GetUnitBlueprint(DatabaseID id) => UserContentDatabase.GetUnitBlueprint(id) ?? LandfallContentDatabase.GetUnitBlueprint(id);

        [MethodImpl(MethodImplOptions.NoInlining)]
        public IEnumerable<UnitBlueprint> GetAllUnitBlueprints() => LandfallContentDatabase.GetUnitBlueprints().Concat(UserContentDatabase.GetUnitBlueprints());

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void AddUserUnitBlueprint(UnitBlueprint unit)
        {
            if (unit && unit.Entity != null) UserContentDatabase.AddUnitBlueprint(unit.Entity.GUID, unit);
        }

        public void AddUserFaction(SerializedFaction serialized)
        {
            var faction = ScriptableObject.CreateInstance<Faction>();
            faction.name = serialized.m_name;
            faction.Init(serialized.m_id);
            faction.IsCustom = true;
            faction.modID = serialized.m_modID;
            faction.Units = (serialized.units ?? Array.Empty<DatabaseID>()).Select(GetUnitBlueprint).Where(u => u).ToArray();
            UserContentDatabase.AddFaction(serialized.m_id, faction);
        }

        public IEnumerable<Faction> GetAllFactions() => LandfallContentDatabase.GetFactions().Concat(UserContentDatabase.GetFactions());
        public IEnumerable<Faction> GetUserFactions() => UserContentDatabase.GetFactions();
        public IEnumerable<GameObject> GetAllProjectiles() => LandfallContentDatabase.GetProjectiles();
        public IEnumerable<MapAsset> GetAllMapAssetsOrdered() => LandfallContentDatabase.GetMapAssets().OrderBy(m => m.m_mapIndex);
        public IEnumerable<Sprite> GetFactionIcons() => FactionIcons;
        public CustomFactionColorDatabase GetCustomFactionColorDatabase() => CustomFactionColors;
        public ColorPalette GetUnitEditorColorPalette() => UnitEditorColorPalette;
    }
}
