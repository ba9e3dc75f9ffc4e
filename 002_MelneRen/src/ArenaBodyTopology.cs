/*
 * Caches, per unit, which colliders make up the body and how each is classified, so
 * ArenaBodyGeometry needn't rescan the hierarchy on each measurement. The cache is fully rebuilt
 * when dirty, when the containment instance changes or when a nested unit or held item is
 * destroyed. It is only reclassified when the rig references, the Elephant result or a part's body
 * change. Hidden observers on every transform, plus Harmony prefixes on AddComponent and on Unit
 * and Holdable Awake, report structural changes by setting Dirty on the owning caches. Observers
 * hold caches weakly, so caches still go away with their units.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

internal sealed class ArenaBodyTopology
{
    private readonly List<MonoBehaviour> behaviours = new List<MonoBehaviour>();
    private readonly List<Transform> transforms = new List<Transform>();
    private readonly List<Component> boundaries = new List<Component>();
    private readonly Dictionary<Transform, ArenaBodyTopologyObserver> observed = new Dictionary<Transform, ArenaBodyTopologyObserver>();
    private readonly List<Transform> excluded = new List<Transform>();
    internal readonly List<ArenaBodyTopology.Part> Parts = new List<ArenaBodyTopology.Part>();
    /// <summary>
    /// Starts dirty so the first Read performs a full Rebuild.
    /// </summary>
    internal bool Dirty = true;
    internal ArenaBodyGeometry.Sample Geometry;
    private Rigidbody main, hip, torso;
    /// <summary>
    /// Elephant result captured at the last Classify; a change forces reclassification.
    /// </summary>
    private bool elephant;
    /// <summary>
    /// Containment instance the cache was built for; a different current instance forces a rebuild.
    /// </summary>
    private ArenaBarrierContainment environment;
    internal static bool Active
    {
        get
        {
            return MelneRen.Selected && (bool)ArenaBarrierContainment.Current;
        }
    }
    internal void Invalidate()
    {
        // Also resets the shared sample's Frame, so ArenaBodyGeometry misses its cache next time
        // instead of returning results from stale parts.
        Dirty = true;
        if (Geometry != null)
        {
            Geometry.Frame = -1;
        }
    }
    internal static void Changed(GameObject target)
    {
        if (Active && target)
        {
            // Only objects that already carry an observer, meaning transforms seen by some
            // Rebuild, pass the change on; anything else is ignored.
            target.GetComponent<ArenaBodyTopologyObserver>()?.Changed();
        }
    }
    internal static ArenaBodyTopology Read(Unit unit, ArenaBodyGeometry.Sample geometry, Rigidbody hip, Rigidbody torso)
    {
        ArenaBodyTopology topology;
        if (!samples.TryGetValue(unit, out topology))
        {
            topology = new ArenaBodyTopology();
            samples.Add(unit, topology);
        }
        topology.Geometry = geometry;
        // Rebuild when dirty, when the current containment is a different instance, or when a
        // recorded nested unit or held item has been destroyed.
        bool rebuild = topology.Dirty || !ReferenceEquals(topology.environment, ArenaBarrierContainment.Current);
        if (!rebuild)
        {
            foreach (Component boundary in topology.boundaries)
            {
                if (!boundary)
                {
                    rebuild = true;
                    break;
                }
            }
        }
        if (rebuild)
        {
            topology.Rebuild(unit, geometry.Colliders, geometry.Main, hip, torso);
        }
        else
        {
            // Changed rig references or Elephant result only need Classify, since the collider
            // list and exclusions are still valid.
            bool invalid = topology.main != geometry.Main || topology.hip != hip || topology.torso != torso || topology.elephant != ArenaIceGiantTowerPassage.Elephant(unit);
            if (!invalid)
            {
                foreach (ArenaBodyTopology.Part part in topology.Parts)
                {
                    // The object cast separates parts that never had a body, a real null, from
                    // ones whose body has since been destroyed, which Unity reports as false; only
                    // the latter force reclassification.
                    if ((object)part.Body != null && !part.Body)
                    {
                        invalid = true;
                        break;
                    }
                }
            }
            if (invalid)
            {
                topology.Classify(unit, geometry.Colliders, geometry.Main, hip, torso);
            }
        }
        return topology;
    }
    internal void Exclude(List<Transform> destination)
    {
        destination.AddRange(excluded);
    }
    private void Rebuild(Unit unit, List<Collider> colliders, Rigidbody main, Rigidbody hip, Rigidbody torso)
    {
        // Fills the sample's Colliders list in place, inactive colliders included; Classify reads
        // it here and on later reclassifications.
        unit.GetComponentsInChildren(true, colliders);
        excluded.Clear();
        boundaries.Clear();
        unit.GetComponentsInChildren(true, behaviours);
        // Nested units other than this one and Holdable components become boundaries: their
        // destruction forces a rebuild, and colliders under them are excluded.
        foreach (MonoBehaviour behaviour in behaviours)
        {
            Unit child = behaviour as Unit;
            if (child && child != unit && child.transform != unit.transform)
            {
                boundaries.Add(child);
                excluded.Add(child.transform);
                continue;
            }
            Holdable held = behaviour as Holdable;
            if (held)
            {
                boundaries.Add(held);
                excluded.Add(held.transform);
            }
        }
        unit.GetComponentsInChildren(true, transforms);
        // Each transform gets one hidden observer, reused if already present and shared by the
        // topologies of nested units, and registers this cache; transforms whose recorded observer
        // is still alive are skipped.
        foreach (Transform transform in transforms)
        {
            if (!transform)
            {
                continue;
            }
            ArenaBodyTopologyObserver observer;
            if (observed.TryGetValue(transform, out observer) && observer)
            {
                continue;
            }
            observer = transform.GetComponent<ArenaBodyTopologyObserver>();
            if (!observer)
            {
                observer = transform.gameObject.AddComponent<ArenaBodyTopologyObserver>();
            }
            // Keeps the observer out of saved scenes and the hierarchy view and blocks editing it.
            observer.hideFlags = HideFlags.DontSave | HideFlags.NotEditable | HideFlags.HideInHierarchy;
            observer.Observe(this);
            observed[transform] = observer;
        }
        Classify(unit, colliders, main, hip, torso);
        // Dirty is cleared and the environment recorded only after observers are attached and
        // parts classified.
        Dirty = false;
        environment = ArenaBarrierContainment.Current;
    }
    private void Classify(Unit unit, List<Collider> colliders, Rigidbody main, Rigidbody hip, Rigidbody torso)
    {
        this.main = main;
        this.hip = hip;
        this.torso = torso;
        Parts.Clear();
        elephant = ArenaIceGiantTowerPassage.Elephant(unit);
        foreach (Collider collider in colliders)
        {
            if (!collider)
            {
                continue;
            }
            bool content = true;
            Transform child = collider.transform;
            // Colliders under an excluded transform belong to a nested unit or held item and are
            // left out of Parts entirely.
            foreach (Transform owner in excluded)
            {
                if (child.IsChildOf(owner))
                {
                    content = false;
                    break;
                }
            }
            if (!content)
            {
                continue;
            }
            Rigidbody body = collider.attachedRigidbody;
            byte core = 0;
            // Same bit scheme as ArenaBodyGeometry: 1 for main, hip or torso; 2 added for hip, or
            // for main when it isn't the torso.
            if (body && (body == main || body == hip || body == torso))
            {
                core = 1;
                if (body == hip || (body == main && body != torso))
                {
                    core |= 2;
                }
            }
            // CrownSolid is true only when Elephant holds and ArenaIceGiantTowerPassage.Upper
            // rejects the collider.
            Parts.Add(new ArenaBodyTopology.Part
            {
                Collider = collider,
                Body = body,
                Core = core,
                CrownSolid = elephant && !ArenaIceGiantTowerPassage.Upper(unit, collider)
            });
        }
    }
    /// <summary>
    /// Weak keys release a unit's topology together with the unit.
    /// </summary>
    private static readonly ConditionalWeakTable<Unit, ArenaBodyTopology> samples = new ConditionalWeakTable<Unit, ArenaBodyTopology>();
    internal struct Part
    {
        internal Collider Collider;
        internal Rigidbody Body;
        internal byte Core;
        internal bool CrownSolid;
    }
}
internal sealed class ArenaBodyTopologyObserver : MonoBehaviour
{
    /// <summary>
    /// Weak references, so observers on scene objects don't keep topologies alive.
    /// </summary>
    private readonly List<System.WeakReference> owners = new List<System.WeakReference>();
    internal void Observe(ArenaBodyTopology sample)
    {
        // Scans backwards so dead entries can be removed in place, and returns early if this
        // topology is already registered, so each owner appears once.
        for (int index = owners.Count - 1; index >= 0; index--)
        {
            object owner = owners[index].Target;
            if (owner == null)
            {
                owners.RemoveAt(index);
            }
            else if (owner == sample)
            {
                return;
            }
        }
        owners.Add(new System.WeakReference(sample));
    }
    internal void Changed()
    {
        // Invalidates every live owner and prunes dead references, in reverse so removal doesn't
        // skip entries.
        for (int index = owners.Count - 1; index >= 0; index--)
        {
            ArenaBodyTopology topology = owners[index].Target as ArenaBodyTopology;
            if (topology != null)
            {
                topology.Invalidate();
            }
            else
            {
                owners.RemoveAt(index);
            }
        }
    }
    /// <summary>
    /// Reparenting, child changes, enabling, disabling and destruction can all change which
    /// colliders belong to the body.
    /// </summary>
    private void OnTransformParentChanged()
    {
        Changed();
    }
    private void OnTransformChildrenChanged()
    {
        Changed();
    }
    private void OnEnable()
    {
        Changed();
    }
    private void OnDisable()
    {
        Changed();
    }
    private void OnDestroy()
    {
        Changed();
    }
}
[HarmonyPatch(typeof(GameObject), "AddComponent", new[] { typeof(System.Type) })]
internal static class ArenaBodyTopologyComponentPatch
{
    // Runs before the component exists, marking caches dirty so the next Read rebuilds with the
    // new collider, body, unit or holdable in place.
    private static void Prefix(GameObject __instance, System.Type componentType)
    {
        if (ArenaBodyTopology.Active && (typeof(Collider).IsAssignableFrom(componentType) || typeof(Rigidbody).IsAssignableFrom(componentType) || typeof(Unit).IsAssignableFrom(componentType) || typeof(Holdable).IsAssignableFrom(componentType)))
        {
            ArenaBodyTopology.Changed(__instance);
        }
    }
}
[HarmonyPatch(typeof(Unit), "Awake")]
internal static class ArenaBodyTopologyUnitPatch
{
    private static void Prefix(Unit __instance)
    {
        // Reports through the observer on the unit's own object, if a Rebuild has seen it; Changed
        // itself checks Active.
        ArenaBodyTopology.Changed(__instance.gameObject);
    }
}
[HarmonyPatch(typeof(Holdable), "Awake")]
internal static class ArenaBodyTopologyHeldPatch
{
    private static void Prefix(Holdable __instance)
    {
        ArenaBodyTopology.Changed(__instance.gameObject);
    }
}
