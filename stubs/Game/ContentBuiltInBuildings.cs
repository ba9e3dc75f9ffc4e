// Stand-in for the game's built-in content that the building cards borrow: the Crossbow and the Boulder Throw weapons with their units, and a faction icon; also a healer's staff (its shots heal) and the bow the arena aims precisely.
using DM;
using Landfall.TABS;
using UnityEngine;

public static class ContentBuiltInBuildings
{
    public const int NativeMod = -1;

    /// <summary>Adds the content to the database; called before any scene loads, so the objects made here are assets.</summary>
    internal static void Register()
    {
        ContentDatabase content = ContentDatabase.Instance();
        GameObject humanoid = ContentDatabase.Instance().LandfallContentDatabase.GetUnitBase(new DatabaseID(ContentBuiltIn.LandfallMod, 2001));
        Material wood = new Material(Shader.Find("Standard")) { name = "Ranged weapon" };
        Unit(content, new DatabaseID(NativeMod, 7101), "Crossbow", humanoid, Weapon(content, wood, "Crossbow", 7102, "Bolt", 7103, 25f, 2.5f, 0.6f, 80f, false));
        Unit(content, new DatabaseID(NativeMod, 7111), "Halfling Thrower", humanoid, Weapon(content, wood, "Boulder Throw", 7112, "Thrown Stone", 7113, 14f, 3f, 0.4f, 40f, true));
        // a healer's staff: its orb's hit is negative damage, which heals
        Weapon(content, wood, "Healing Staff", 7122, "Healing Orb", 7123, 8f, 2f, 0.4f, -20f, false);
        Weapon(content, wood, "Precision Bow", 629305007, "Precision Arrow", 629305008, 25f, 2.5f, 0.6f, 80f, false);
        // The icons a custom faction may pick from.
        content.FactionIcons.Add(Sprite.Create(new Texture2D(2, 2) { name = "Icon_Faction_Custom" }, new Rect(0f, 0f, 2f, 2f), new Vector2(0.5f, 0.5f)));
    }

    /// <summary>A ranged weapon item firing a damaging projectile (flying, tracing its path and hitting as WeaponPrefabs.Ranged makes it); a thrown one shows its loaded stone.</summary>
    private static GameObject Weapon(ContentDatabase content, Material material, string name, int id, string projectileName, int projectileId, float range, float cooldown,
        float windUp, float damage, bool shown)
    {
        var projectile = new GameObject(projectileName);
        ContentBuiltIn.Serialized(projectile.AddComponent<ProjectileEntity>(), "m_entity", new DatabaseEntity(new DatabaseID(NativeMod, projectileId), projectileName));
        content.LandfallContentDatabase.AddProjectile(new DatabaseID(NativeMod, projectileId), projectile);
        content.AssetLoader.AddAsset(new DatabaseID(NativeMod, projectileId), projectile);

        var weapon = new GameObject(name);
        ContentBuiltIn.Serialized(weapon.AddComponent<WeaponItem>(), "m_entity", new DatabaseEntity(new DatabaseID(NativeMod, id), name));
        weapon.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = name };
        weapon.AddComponent<MeshRenderer>().sharedMaterial = material;
        RangeWeapon ranged = WeaponPrefabs.Ranged(weapon, projectile, damage, 30f, range, cooldown);
        ranged.spawnDelay = windUp;
        ContentBuiltIn.Serialized(ranged, "soundPathData", new TFBGames.AudioPathData(name, "Shot", 1f, 1f));
        if (shown) new GameObject("Loaded " + projectileName).AddComponent<ShowProjectile>().transform.SetParent(weapon.transform, false);
        content.AssetLoader.AddAsset(new DatabaseID(NativeMod, id), weapon);
        return weapon;
    }

    private static void Unit(ContentDatabase content, DatabaseID id, string name, GameObject unitBase, GameObject weapon)
    {
        var blueprint = ScriptableObject.CreateInstance<UnitBlueprint>();
        ContentBuiltIn.Serialized(blueprint, "m_entity", new DatabaseEntity(id, name) { UnlockKey = "" });
        blueprint.name = name;
        blueprint.UnitBase = unitBase;
        blueprint.health = 100f;
        blueprint.RightWeapon = weapon;
        content.LandfallContentDatabase.AddUnitBlueprint(id, blueprint);
    }
}
