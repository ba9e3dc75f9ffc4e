// Stand-in for the BeeCreative mod: the vehicle unit base "Car" (mod id -2, GUID 1450592326) that it adds to the game's unit base list, and its ram attack.
using BepInEx;
using DM;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

namespace BeeCreative
{
    [BepInPlugin("bee.creative", "BeeCreative", "1.0.0")]
    public sealed class BeeCreativePlugin : BaseUnityPlugin
    {
        private void Awake()
        {
            var car = new GameObject("Car");
            Unit unit = car.AddComponent<Unit>();
            AccessTools.Field(typeof(Unit), "m_entity").SetValue(unit, new DatabaseEntity(new DatabaseID(-2, 1450592326), "Car"));
            object square = new PlacementSquare();
            AccessTools.Field(typeof(PlacementSquare), "m_size").SetValue(square, new Vector3(1.6f, 1.2f, 2.8f));
            AccessTools.Field(typeof(Unit), "m_placementSquare").SetValue(unit, square);
            unit.thickness = 1.4f;
            // the game's unit body with its parts' colliders off, under one box hull on the main rig
            MeshRenderer skin = DM.ContentDatabase.Instance().LandfallContentDatabase.GetUnitBase(new DatabaseID(0, 2001)).GetComponentInChildren<MeshRenderer>();
            UnitBodies.Humanoid(car, skin.GetComponent<MeshFilter>().sharedMesh, skin.sharedMaterial);
            // a car turns by its drive, not as a standing body turns toward where it looks
            DestroyImmediate(car.GetComponent<RotationHandler>());
            DataHandler data = car.GetComponent<DataHandler>();
            foreach (Collider part in car.GetComponentsInChildren<Collider>(true)) part.enabled = false;
            var hull = data.mainRig.gameObject.AddComponent<BoxCollider>();
            hull.size = new Vector3(1.4f, 0.8f, 2.6f);
            data.mainRig.mass = 40f;
            // its attack: a ram, a short blast from the hull's middle whenever its target is within reach
            var ram = new GameObject("Ram").AddComponent<Explosion>();
            ram.transform.SetParent(data.mainRig.transform, false);
            (ram.explodeOnStart, ram.radius, ram.damage, ram.ignoreRoot, ram.ignoreTeamMates) = (false, 1f, 50f, true, true);
            ram.gameObject.AddComponent<TeamHolder>().getRootTeamOnAwake = true;
            ram.gameObject.AddComponent<CarRam>();
            LandfallUnitDatabase.GetDatabase().UnitBaseList.Add(car);
            Logger.LogInfo("BeeCreative ready: Car unit base.");
        }
    }

    /// <summary>Sets off the car's ram blast every 1.5 s while its target is within 1.5 m.</summary>
    public sealed class CarRam : MonoBehaviour
    {
        private float counter;
        private DataHandler data;

        private void Update()
        {
            if (!data) data = GetComponentInParent<DataHandler>();
            if ((counter += Time.deltaTime) < 1.5f || !data || data.Dead || !data.targetData || data.distanceToTarget > 1.5f) return;
            counter = 0f;
            GetComponent<Explosion>().Explode();
        }
    }
}
