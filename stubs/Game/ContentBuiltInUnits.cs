// Stand-in for the game's built-in units of unusual build: the Elephant unit base (a large body with a rider's seat) and the Barrel Roller (0:846602731).
using DM;
using Landfall.TABS;
using UnityEngine;

public static class ContentBuiltInUnits
{
    /// <summary>Adds the content to the database; called after the humanoid base is made.</summary>
    internal static void Register(LandfallContentDatabase database, GameObject humanoid)
    {
        var elephant = new GameObject("Elephant");
        Unit unit = elephant.AddComponent<Unit>();
        ContentBuiltIn.Serialized(unit, "m_entity", new DatabaseEntity(new DatabaseID(ContentBuiltIn.LandfallMod, 2002), "Elephant"));
        unit.thickness = 1.6f;
        MeshRenderer skin = humanoid.GetComponentInChildren<MeshRenderer>();
        UnitBodies.Humanoid(elephant, skin.GetComponent<MeshFilter>().sharedMesh, skin.sharedMaterial);
        // the standing body's parts under one large hull on the main rig (legs and barrel), the head with its trunk
        // ahead of it on the torso, and a seat on its back
        DataHandler data = elephant.GetComponent<DataHandler>();
        foreach (Collider part in elephant.GetComponentsInChildren<Collider>(true)) part.enabled = false;
        var hull = data.mainRig.gameObject.AddComponent<BoxCollider>();
        (hull.center, hull.size) = (new Vector3(0f, 0f, -0.4f), new Vector3(1.8f, 1.6f, 1.8f));
        var head = data.torso.gameObject.AddComponent<BoxCollider>();
        (head.center, head.size) = (new Vector3(0f, 0f, 0.9f), new Vector3(1.2f, 1.2f, 0.8f));
        data.mainRig.mass = 80f;
        var seat = new GameObject("Seat").AddComponent<MountPos>();
        seat.transform.SetParent(data.mainRig.transform, false);
        seat.transform.localPosition = new Vector3(0f, 1.2f, 0f);
        database.AddUnitBase(unit.Entity.GUID, elephant);

        // the roller swings its barrel, which bursts into the barrel's blast where it strikes
        var blast = new GameObject("ExplosionBombBarrel");
        Explosion explosion = blast.AddComponent<Explosion>();
        explosion.damage = 120f;
        explosion.radius = 2.5f;
        var barrel = new GameObject("Barrel");
        ContentBuiltIn.Serialized(barrel.AddComponent<WeaponItem>(), "m_entity", new DatabaseEntity(new DatabaseID(ContentBuiltIn.LandfallMod, 5003), "Barrel"));
        WeaponPrefabs.Melee(barrel, 20f, 1f, 1f).maxRange = 0.8f;
        barrel.AddComponent<MeleeWeaponSpawn>().objectToSpawn = blast;
        var roller = ScriptableObject.CreateInstance<UnitBlueprint>();
        ContentBuiltIn.Serialized(roller, "m_entity", new DatabaseEntity(new DatabaseID(ContentBuiltIn.LandfallMod, 846602731), "Barrel Roller") { UnlockKey = "" });
        roller.name = "Barrel Roller";
        roller.UnitBase = humanoid;
        roller.health = 150f;
        roller.RightWeapon = barrel;
        database.AddUnitBlueprint(roller.Entity.GUID, roller);
    }
}
