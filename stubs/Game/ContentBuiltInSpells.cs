// Stand-in for the game's built-in content that spells borrow: the Dynamite projectile, the fire-arrow burn, the potion effect and the Solar Maelstrom combat move.
using DM;
using Landfall.TABS;
using Landfall.TABS.UnitEditor;
using TFBGames;
using UnityEngine;

public static class ContentBuiltInSpells
{
    public const int NativeMod = -1;

    /// <summary>Adds the content to the database; called before any scene loads, so the objects made here are assets.</summary>
    internal static void Register()
    {
        ContentDatabase content = ContentDatabase.Instance();
        LandfallContentDatabase database = content.LandfallContentDatabase;
        Material material = new Material(Shader.Find("Standard")) { name = "Spell effect" };

        // The Dynamite Thrower's projectile: on hit it spawns an explosion with particles and a sound.
        var blast = new GameObject("E_Dynamite");
        blast.AddComponent<ParticleSystem>();
        new GameObject("Sparks").AddComponent<ParticleSystem>().transform.SetParent(blast.transform, false);
        Explosion dynamite = blast.AddComponent<Explosion>();
        dynamite.radius = 2.5f;
        dynamite.damage = 200f;
        ContentBuiltIn.Serialized(blast.AddComponent<PlaySoundEffect>(), "soundPathData", new AudioPathData("Explosions", "Dynamite", 1f, 1f));
        var projectile = new GameObject("P_Dynamite");
        var projectileId = new DatabaseID(NativeMod, 1287544297);
        ContentBuiltIn.Serialized(projectile.AddComponent<ProjectileEntity>(), "m_entity", new DatabaseEntity(projectileId, "P_Dynamite"));
        projectile.AddComponent<SpawnObject>().objectToSpawn = blast;
        database.AddProjectile(projectileId, projectile);
        content.AssetLoader.AddAsset(projectileId, projectile);

        // The fire arrow's burn and the Potion Seller's potion effect, found by their prefab names.
        DamageOverTimeEffect burn = new GameObject("6__E_FireArrowEffect").AddComponent<DamageOverTimeEffect>();
        burn.effectID = 6;
        burn.damagePerStack = 10f;
        burn.effectTime = 0.5f;
        burn.effectDuration = 4f;
        PotionEffect potion = new GameObject("E_PotionEffect").AddComponent<PotionEffect>();
        potion.effectID = 7;
        potion.duration = 6f;

        // Solar Maelstrom: a combat move that charges, then spawns three blasts of a swirling effect.
        var effect = new GameObject("E_SolarMaelstrom");
        effect.AddComponent<RemoveAfterSeconds>().seconds = 2f;
        var core = new GameObject("Maelstrom core");
        core.transform.SetParent(effect.transform, false);
        core.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Maelstrom disc", vertices = new[] { Vector3.zero, Vector3.right, Vector3.up }, triangles = new[] { 0, 1, 2 } };
        core.AddComponent<MeshRenderer>().sharedMaterial = material;
        Explosion maelstrom = core.AddComponent<Explosion>();
        maelstrom.radius = 4f;
        maelstrom.damage = 40f;
        maelstrom.force = 200f;
        var move = new GameObject("Solar Maelstrom");
        var moveId = new DatabaseID(NativeMod, 1149600942);
        ContentBuiltIn.Serialized(move.AddComponent<SpecialAbility>(), "m_entity", new DatabaseEntity(moveId, "Solar Maelstrom"));
        move.AddComponent<DelayEvent>().delay = 0.5f;
        SpawnObject spawn = move.AddComponent<SpawnObject>();
        spawn.objectToSpawn = effect;
        spawn.numberToSpawn = 3;
        spawn.timeBetweenSpawns = 0.5f;
        spawn.spawnOnStart = false;
        database.AddCombatMove(moveId, move);
        content.AssetLoader.AddAsset(moveId, move);
    }
}
