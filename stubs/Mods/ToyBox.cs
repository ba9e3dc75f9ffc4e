// Stand-in for the ToyBox mod (a plug-in MelneRen needs): its plug-in entry and the ToyBuilding component that holds a loaded model.
using BepInEx;
using UnityEngine;

namespace ToyBox
{
    [BepInPlugin("me.fern.toyBox", "ToyBox", "2.0.0")]
    public sealed class ToyBoxPlugin : BaseUnityPlugin
    {
        private void Awake() => Logger.LogInfo("ToyBox ready");
    }

    /// <summary>A building model placed in the map from a file; map layers collide, physics moves it when enabled.</summary>
    public sealed class ToyBuilding : MonoBehaviour
    {
        public string path;
        private bool mapLayer, colliders;
        public bool PhysicsEnabled { get; set; }

        /// <summary>A map layer lies on the map's layer (9), where placement and navigation look for ground.</summary>
        public bool IsMapLayer
        {
            get => mapLayer;
            set { mapLayer = value; foreach (Transform part in GetComponentsInChildren<Transform>(true)) part.gameObject.layer = value ? 9 : 0; }
        }

        /// <summary>Each model part gets a mesh collider of its own mesh, enabled while colliders are on.</summary>
        public bool CollidersEnabled
        {
            get => colliders;
            set
            {
                colliders = value;
                foreach (MeshFilter filter in GetComponentsInChildren<MeshFilter>(true))
                {
                    MeshCollider collider = filter.GetComponent<MeshCollider>();
                    if (!collider && value) (collider = filter.gameObject.AddComponent<MeshCollider>()).sharedMesh = filter.sharedMesh;
                    if (collider) collider.enabled = value;
                }
            }
        }

        /// <summary>World bounds of the building's renderers.</summary>
        public Bounds GetBounds()
        {
            Bounds bounds = new Bounds(transform.position, Vector3.zero);
            bool any = false;
            foreach (Renderer renderer in GetComponentsInChildren<Renderer>(true))
            {
                if (!any) bounds = renderer.bounds; else bounds.Encapsulate(renderer.bounds);
                any = true;
            }
            return bounds;
        }
    }
}
