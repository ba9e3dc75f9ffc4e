/*
 * Measures a unit's physical extent: an overall world-space bounding box and two horizontal
 * clearance radii around the main rigidbody. One radius covers the main, hip and torso colliders,
 * and the other covers just the hip and the non-torso main ones. Results are cached per unit and
 * reused within the same frame and fixed step while the rig, its position and scale stay the same.
 * When ArenaBodyTopology is active, colliders and exclusions come from its cached classification;
 * otherwise colliders are gathered and classified again on each measurement. Both paths feed
 * Accumulate, and fallbacks fill whatever no collider supplied.
 */
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Landfall.TABS;
using UnityEngine;

internal static class ArenaBodyGeometry
{
    /// <summary>
    /// Full measurement: the box covers every non-trigger collider outside nested units and held
    /// items; refresh forces a new measurement even when the cache would match.
    /// </summary>
    internal static ArenaBodyGeometry.Sample Read(Unit unit, bool refresh = false)
    {
        return Measure(unit, refresh, true);
    }
    /// <summary>
    /// Measures only the core colliders, so Bounds stays the fallback box around the rig unless a
    /// matching full sample is reused from the cache.
    /// </summary>
    internal static ArenaBodyGeometry.Sample Core(Unit unit)
    {
        return Measure(unit, false, false);
    }
    private static ArenaBodyGeometry.Sample Measure(Unit unit, bool refresh, bool full)
    {
        ArenaBodyGeometry.Sample sample;
        if (!samples.TryGetValue(unit, out sample))
        {
            sample = new ArenaBodyGeometry.Sample();
            samples.Add(unit, sample);
        }
        Rigidbody rigidbody = unit.data.mainRig;
        // A full request can't reuse a core-only sample, but a core request can reuse a full one;
        // any change in frame, fixed time, rig, rig position or lossy scale falls through to a
        // fresh measurement.
        if (!refresh && (!full || sample.Full) && sample.Frame == Time.frameCount && sample.FixedTime == Time.fixedTime && sample.Main == rigidbody && sample.Position == rigidbody.position && sample.Scale == unit.transform.lossyScale)
        {
            return sample;
        }
        sample.Frame = Time.frameCount;
        sample.FixedTime = Time.fixedTime;
        sample.Main = rigidbody;
        sample.Position = rigidbody.position;
        sample.Scale = unit.transform.lossyScale;
        // Results are reset before accumulating so nothing from the previous measurement carries
        // over.
        sample.Found = false;
        sample.Full = full;
        sample.Clearance = sample.CrownClearance = 0f;
        Rigidbody hip = unit.data.hip;
        Rigidbody torso = unit.data.torso ? unit.data.torso.GetComponent<Rigidbody>() : null;
        sample.Excluded.Clear();
        ArenaBodyTopology topology = null;
        if (ArenaBodyTopology.Active)
        {
            topology = ArenaBodyTopology.Read(unit, sample, hip, torso);
            if (full)
            {
                // Topology parts already omit colliders under nested units and held items; the
                // transforms are copied so Sample.Excluded matches what the direct path would
                // build.
                topology.Exclude(sample.Excluded);
            }
        }
        else
        {
            // Without topology, colliders, inactive ones included, are collected again on every
            // measurement.
            unit.GetComponentsInChildren(true, sample.Colliders);
            if (full)
            {
                unit.GetComponentsInChildren(true, sample.Behaviours);
                // Nested units other than this one, and Holdable objects, mark subtrees whose
                // colliders must not count toward this body.
                foreach (MonoBehaviour behaviour in sample.Behaviours)
                {
                    Unit child = behaviour as Unit;
                    if (child && child != unit && child.transform != unit.transform)
                    {
                        sample.Excluded.Add(child.transform);
                        continue;
                    }
                    Holdable holdable = behaviour as Holdable;
                    if (holdable)
                    {
                        sample.Excluded.Add(holdable.transform);
                    }
                }
            }
        }
        // A unit whose first Unit component is a different one, or that sits under a Holdable,
        // contributes no colliders, so its sample ends with the fallback values below.
        bool held = unit.GetComponent<Unit>() != unit || unit.GetComponentInParent<Holdable>();
        if (topology != null)
        {
            if (!held)
            {
                foreach (ArenaBodyTopology.Part part in topology.Parts)
                {
                    Collider collider = part.Collider;
                    if (!collider)
                    {
                        // A destroyed collider marks the topology dirty and resets Frame, so the
                        // next call rebuilds the parts instead of reusing this partial result.
                        topology.Invalidate();
                        continue;
                    }
                    // Triggers never count; core-only measurements also skip parts not on the
                    // main, hip or torso body.
                    if (collider.isTrigger || !full && part.Core == 0)
                    {
                        continue;
                    }
                    Bounds bounds = collider.bounds;
                    // Degenerate bounds, with squared size under 1e-6, are ignored on both paths.
                    if (bounds.size.sqrMagnitude >= 1E-06f)
                    {
                        ArenaBodyGeometry.Accumulate(sample, bounds, full, part.Core);
                    }
                }
            }
        }
        else
        {
            foreach (Collider collider in sample.Colliders)
            {
                if (held || !collider || collider.isTrigger)
                {
                    continue;
                }
                Rigidbody body = null;
                if (!full)
                {
                    body = collider.attachedRigidbody;
                    // For core measurement the collider must sit on the main, hip or torso body,
                    // belong directly to this unit and not be under a Holdable.
                    if (!body || (body != rigidbody && body != hip && body != torso || collider.GetComponentInParent<Unit>() != unit || collider.GetComponentInParent<Holdable>()))
                    {
                        continue;
                    }
                }
                bool excluded = false;
                if (sample.Excluded.Count != 0)
                {
                    Transform child = collider.transform;
                    foreach (Transform owner in sample.Excluded)
                    {
                        if (child.IsChildOf(owner))
                        {
                            excluded = true;
                            break;
                        }
                    }
                }
                if (excluded)
                {
                    continue;
                }
                Bounds bounds = collider.bounds;
                if (bounds.size.sqrMagnitude < 1E-06f)
                {
                    continue;
                }
                if (full)
                {
                    body = collider.attachedRigidbody;
                }
                // Core bit 1 marks the main, hip or torso body; bit 2 adds the hip, or the main
                // rig when it isn't also the torso. A collider on a main rig that is also the
                // torso therefore gets core 1 and never widens CrownClearance.
                byte core = 0;
                if (body && (body == rigidbody || body == hip || body == torso))
                {
                    core = 1;
                    if (body == hip || body == rigidbody && body != torso)
                    {
                        core |= 2;
                    }
                }
                ArenaBodyGeometry.Accumulate(sample, bounds, full, core);
            }
        }
        // With no core collider, Clearance is the unit's thickness but at least 0.25, so thickness
        // 0.1 gives 0.25; CrownClearance then copies Clearance.
        if (sample.Clearance <= 0f)
        {
            sample.Clearance = Mathf.Max(0.25f, unit.thickness);
        }
        if (sample.CrownClearance <= 0f)
        {
            sample.CrownClearance = sample.Clearance;
        }
        if (!sample.Found)
        {
            // With no accumulated bounds, a cube centred on the rig of side max(0.5, 2 ×
            // thickness) is used; thickness 0.4 gives a 0.8 cube.
            sample.Bounds = new Bounds(sample.Position, Vector3.one * Mathf.Max(0.5f, unit.thickness * 2f));
        }
        return sample;
    }
    private static void Accumulate(ArenaBodyGeometry.Sample sample, Bounds bounds, bool full, byte core)
    {
        // Bounds grow only on full measurements: the first collider seeds them, and later ones are
        // encapsulated.
        if (full)
        {
            if (!sample.Found)
            {
                sample.Bounds = bounds;
                sample.Found = true;
            }
            else
            {
                sample.Bounds.Encapsulate(bounds);
            }
        }
        if (core == 0)
        {
            return;
        }
        Vector3 min = bounds.min, max = bounds.max;
        // The radius is the largest X or Z distance from the rig position to either face of the
        // box, ignoring height. With the rig at x=0, z=0 and a box from (-0.3, y, -0.1) to (0.2,
        // y, 0.4), it is max(0.3, 0.2, 0.1, 0.4) = 0.4.
        float radius = Mathf.Max(Mathf.Max(Mathf.Abs(min.x - sample.Position.x), Mathf.Abs(max.x - sample.Position.x)), Mathf.Max(Mathf.Abs(min.z - sample.Position.z), Mathf.Abs(max.z - sample.Position.z)));
        sample.Clearance = Mathf.Max(sample.Clearance, radius);
        if ((core & 2) != 0)
        {
            sample.CrownClearance = Mathf.Max(sample.CrownClearance, radius);
        }
    }
    /// <summary>
    /// Keyed weakly by unit, so a sample is released with its unit and never keeps it alive.
    /// </summary>
    private static readonly ConditionalWeakTable<Unit, ArenaBodyGeometry.Sample> samples = new ConditionalWeakTable<Unit, ArenaBodyGeometry.Sample>();
    internal sealed class Sample
    {
        /// <summary>
        /// -1 makes the first Measure miss the cache; ArenaBodyTopology.Invalidate sets it back to
        /// -1.
        /// </summary>
        internal int Frame = -1;
        internal Bounds Bounds;
        internal float Clearance;
        internal float CrownClearance;
        internal bool Found;
        /// <summary>
        /// True when the sample was measured in full mode, so it can serve either kind of request.
        /// </summary>
        internal bool Full;
        internal float FixedTime;
        internal Vector3 Position;
        internal Vector3 Scale;
        internal Rigidbody Main;
        /// <summary>
        /// Reused buffers; ArenaBodyTopology.Rebuild fills Colliders in place and later
        /// reclassifications read it again.
        /// </summary>
        internal readonly List<Collider> Colliders = new List<Collider>();
        internal readonly List<MonoBehaviour> Behaviours = new List<MonoBehaviour>();
        internal readonly List<Transform> Excluded = new List<Transform>();
    }
}
