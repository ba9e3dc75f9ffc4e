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
        public bool IsMapLayer { get; set; }
        public bool CollidersEnabled { get; set; }
        public bool PhysicsEnabled { get; set; }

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
