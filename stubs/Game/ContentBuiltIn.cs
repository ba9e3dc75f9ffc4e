// Stand-in for the game's built-in content: map 05_AsiaTemple_VC (asset and scene), the humanoid unit base, unit "Club" and faction "Tower D" (more units in ContentBuiltInUnits).
using System.Reflection;
using DM;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

public static class ContentBuiltIn
{
    public const string AsiaTemple = "05_AsiaTemple_VC";
    public const int LandfallMod = 0;

    /// <summary>Adds the built-in content to the database and registers the map's scene; called before any scene loads, so the objects made here are assets.</summary>
    public static void Register()
    {
        LandfallContentDatabase database = ContentDatabase.Instance().LandfallContentDatabase;
        WeaponPrefabs.MakeFist();
        var map = ScriptableObject.CreateInstance<MapAsset>();
        map.name = map.MapName = AsiaTemple;
        map.m_mapIndex = 5;
        map.Entity.GUID = new DatabaseID(LandfallMod, 1005);
        map.Entity.Name = AsiaTemple;
        map.Entity.UnlockKey = "";
        database.AddMapAsset(map.Entity.GUID, map);
        SceneManager.RegisterScene(AsiaTemple, BuildAsiaTemple);

        GameObject humanoid = BuildHumanoid(new DatabaseID(LandfallMod, 2001));
        database.AddUnitBase(humanoid.GetComponent<Unit>().Entity.GUID, humanoid);
        UnitBlueprint club = Blueprint(database, new DatabaseID(LandfallMod, 3001), "Club", humanoid, 120f);
        var clubWeapon = new GameObject("ClubWeapon");
        Serialized(clubWeapon.AddComponent<WeaponItem>(), "m_entity", new DatabaseEntity(new DatabaseID(LandfallMod, 5002), "Club"));
        WeaponPrefabs.Melee(clubWeapon, 40f, 1.5f, 1f);
        club.RightWeapon = clubWeapon;
        ContentDatabase.Instance().AssetLoader.AddAsset(new DatabaseID(LandfallMod, 5002), clubWeapon);
        UnitBlueprint defense = Blueprint(database, new DatabaseID(LandfallMod, 3002), "Royal Defense", humanoid, 200f);
        UnitBlueprint cannon = Blueprint(database, new DatabaseID(LandfallMod, 3003), "Cannon", humanoid, 300f);
        cannon.RightWeapon = BuildCannon(new DatabaseID(LandfallMod, 5001), new DatabaseID(LandfallMod, 6001));
        ContentDatabase.Instance().AssetLoader.AddAsset(cannon.RightWeapon.GetComponent<WeaponItem>().Entity.GUID, cannon.RightWeapon);
        Faction(database, new DatabaseID(LandfallMod, 4001), "Tribal", club);
        Faction(database, new DatabaseID(LandfallMod, 4003), "Renaissance", cannon);
        Faction(database, new DatabaseID(LandfallMod, 4002), "Tower D", defense).m_displayFaction = false;
        ContentBuiltInUnits.Register(database, humanoid);
        Box("SM_Pirate_Coin_01");
        new Material(Shader.Find("Standard")) { name = "M_Pirate_Coin_Gold" };
        var money = new Texture2D(2, 2) { name = "Icon_Money1" };
        Sprite.Create(money, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f)).name = "Icon_Money1";
    }

    private static UnitBlueprint Blueprint(LandfallContentDatabase database, DatabaseID id, string name, GameObject unitBase, float health)
    {
        var blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
        Serialized(blueprint, "m_entity", new DatabaseEntity(id, name) { UnlockKey = "" });
        blueprint.name = name;
        blueprint.UnitBase = unitBase;
        blueprint.health = health;
        database.AddUnitBlueprint(id, blueprint);
        return blueprint;
    }

    private static Faction Faction(LandfallContentDatabase database, DatabaseID id, string name, params UnitBlueprint[] units)
    {
        var faction = ScriptableObject.CreateInstance<Faction>();
        faction.name = name;
        faction.Init(id);
        faction.Entity.UnlockKey = "";
        faction.Units = units;
        database.AddFaction(id, faction);
        return faction;
    }

    /// <summary>A plain humanoid body: the unit's components on the root, a rigidbody with a collider per body part.</summary>
    private static GameObject BuildHumanoid(DatabaseID id)
    {
        var root = new GameObject("Humanoid");
        Unit unit = root.AddComponent<Unit>();
        Serialized(unit, "m_entity", new DatabaseEntity(id, "Humanoid"));
        object square = new PlacementSquare();
        Serialized(square, "m_size", new Vector3(1f, 2f, 1f));
        Serialized(unit, "m_placementSquare", square);
        UnitBodies.Humanoid(root, Box("Body part"), new Material(Shader.Find("Standard")) { name = "Unit" });
        return root;
    }

    /// <summary>The map scene: the terrain, the river's colliding Water with its damage, the AsiaWater surface, the map and scene settings, foliage and the navmesh.</summary>
    private static void BuildAsiaTemple()
    {
        var terrain = new GameObject("Terrain");
        var ground = terrain.AddComponent<BoxCollider>();
        ground.size = new Vector3(200f, 2f, 200f);
        ground.center = new Vector3(0f, -1f, 0f);

        var water = new GameObject("Water") { layer = 4 };
        water.transform.position = new Vector3(0f, 0.5f, 0f);
        var volume = water.AddComponent<BoxCollider>();
        volume.isTrigger = true;
        volume.size = new Vector3(12f, 2f, 120f);
        Water native = water.AddComponent<Water>();
        native.damageOverTime = 50f;
        native.waterSinkOffset = -0.5f;

        var surface = new GameObject("AsiaWater");
        surface.transform.SetParent(water.transform, false);
        surface.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "AsiaWater" };
        surface.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Landfall/Water")) { name = "AsiaWater" };
        surface.AddComponent<UVAnimation>().speed = new Vector2(0.02f, 0.05f);

        // A rock across the river north of the middle, between the two sides.
        var rock = new GameObject("Rock");
        rock.transform.position = new Vector3(0f, 1.5f, 10f);
        rock.transform.localScale = new Vector3(2f, 3f, 6f);
        rock.AddComponent<BoxCollider>();
        rock.AddComponent<MeshFilter>().sharedMesh = Box("Rock");
        rock.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("Standard")) { name = "Rock" };

        var tree = new GameObject("Tree");
        tree.transform.position = new Vector3(30f, 0f, 30f);
        tree.AddComponent<FadingFoliage>();

        var settings = new GameObject("MapSettings");
        settings.AddComponent<MapSettings>();
        settings.AddComponent<SceneSettings>();
        var astar = new GameObject("AstarPath").AddComponent<AstarPath>();
        astar.graphs = new Pathfinding.NavGraph[] { new Pathfinding.RecastGraph() };
    }

    /// <summary>The cannon's weapon: a ranged weapon that fires a cannonball projectile.</summary>
    private static GameObject BuildCannon(DatabaseID weaponId, DatabaseID ballId)
    {
        Mesh box = Box("Cannon part");
        var iron = new Material(Shader.Find("Standard")) { name = "Iron" };
        var ball = new GameObject("Cannonball");
        Serialized(ball.AddComponent<ProjectileEntity>(), "m_entity", new DatabaseEntity(ballId, "Cannonball"));
        ball.AddComponent<MeshFilter>().sharedMesh = box;
        ball.AddComponent<MeshRenderer>().sharedMaterial = iron;
        ball.AddComponent<SphereCollider>().radius = 0.3f;
        ball.AddComponent<Rigidbody>();
        var weapon = new GameObject("Cannon");
        Serialized(weapon.AddComponent<WeaponItem>(), "m_entity", new DatabaseEntity(weaponId, "Cannon"));
        weapon.AddComponent<MeshFilter>().sharedMesh = box;
        weapon.AddComponent<MeshRenderer>().sharedMaterial = iron;
        RangeWeapon gun = weapon.AddComponent<RangeWeapon>();
        gun.ObjectToSpawn = ball;
        gun.maxRange = 30f;
        gun.internalCooldown = 4f;
        WeaponPrefabs.Ranged(weapon, ball, 60f, 40f, 30f, 4f);
        Serialized(gun, "soundPathData", new TFBGames.AudioPathData("Cannon", "Shot", 1f, 1f));
        return weapon;
    }

    /// <summary>A unit cube centred on its origin.</summary>
    private static Mesh Box(string name)
    {
        var mesh = new Mesh { name = name };
        var corners = new Vector3[8];
        for (int i = 0; i < 8; i++) corners[i] = new Vector3((i & 1) - 0.5f, (i >> 1 & 1) - 0.5f, (i >> 2 & 1) - 0.5f);
        mesh.vertices = corners;
        mesh.triangles = new[] { 0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4, 2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5 };
        mesh.RecalculateNormals();
        mesh.RecalculateBounds();
        return mesh;
    }

    /// <summary>Sets a serialized field, as the game's asset data does.</summary>
    internal static void Serialized(object target, string field, object value)
    {
        for (System.Type type = target.GetType(); type != null; type = type.BaseType)
            if (type.GetField(field, BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public | BindingFlags.DeclaredOnly) is FieldInfo info) { info.SetValue(target, value); return; }
    }
}
