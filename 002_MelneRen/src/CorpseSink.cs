/*
 * The death postfix adds ArenaCorpseSink to a dead arena unit that is not a tower. The component
 * waits 3 s of unscaled time, then freezes the rigidbodies, disables the colliders and lowers the
 * body over 1.5 s before destroying the whole object. If the unit is alive again first, any sink
 * is undone and the component removes itself; it also removes itself once the unit or the arena
 * session is gone. Corpses lists the unit of every live component.
 */
using System.Collections.Generic;
using HarmonyLib;
using Landfall.TABS;
using UnityEngine;

// Sinks a fallen unit into the ground a while after its death.
internal sealed class ArenaCorpseSink : MonoBehaviour
{
    internal static readonly List<Unit> Corpses = new List<Unit>();

    private struct Body
    {
        public Rigidbody Rig;
        public Vector3 Position;
        public bool Kinematic;
    }

    private readonly List<Body> bodies = new List<Body>();
    private readonly List<Collider> colliders = new List<Collider>();
    private Unit unit;
    private float diedAt;
    private float sinkStarted;
    private float depth;
    private bool sinking;
    private Vector3 origin;

    private void Awake()
    {
        unit = GetComponent<Unit>();
        diedAt = Time.unscaledTime;
        Corpses.Add(unit);
    }

    private void OnDestroy()
    {
        Corpses.Remove(unit);
    }

    private void LateUpdate()
    {
        if (!unit || !unit.data || !ArenaSession.Current)
        {
            Destroy(this);
            return;
        }
        if (!unit.data.Dead)
        {
            // A unit that came back to life is put back where it was.
            if (sinking)
            {
                transform.position = origin;
                foreach (Body body in bodies)
                {
                    if (body.Rig)
                    {
                        body.Rig.position = body.Position;
                        body.Rig.isKinematic = body.Kinematic;
                    }
                }
                foreach (Collider part in colliders)
                {
                    if (part) part.enabled = true;
                }
            }
            Destroy(this);
            return;
        }
        if (!sinking)
        {
            if (Time.unscaledTime - diedAt < 3f)
            {
                return;
            }
            BeginSink();
        }
        float progress = Mathf.Clamp01((Time.unscaledTime - sinkStarted) / 1.5f);
        // SmoothStep eases the drop in and out, so halfway through the 1.5 s the body has sunk
        // half the depth. Each rigidbody moves by the same offset from its saved position.
        Vector3 drop = Vector3.down * (depth * Mathf.SmoothStep(0f, 1f, progress));
        transform.position = origin + drop;
        foreach (Body body in bodies)
        {
            if (body.Rig) body.Rig.position = body.Position + drop;
        }
        if (progress >= 1f)
        {
            Destroy(gameObject);
        }
    }

    private void BeginSink()
    {
        // Units carried by the corpse stay behind.
        foreach (Unit child in GetComponentsInChildren<Unit>(true))
        {
            if (child != unit) child.transform.SetParent(transform.parent, true);
        }
        origin = transform.position;
        sinkStarted = Time.unscaledTime;
        sinking = true;
        float top = unit.data.mainRig ? unit.data.mainRig.position.y : origin.y;
        foreach (Renderer item in GetComponentsInChildren<Renderer>())
        {
            top = Mathf.Max(top, item.bounds.max.y);
        }
        // The sink depth is the body's top height less 11.5, never under 2: a top at 15 sinks 3.5,
        // a top at 12 sinks 2.
        depth = Mathf.Max(2f, top - 11.5f);
        foreach (Collider part in GetComponentsInChildren<Collider>())
        {
            // Only colliders that are enabled now are recorded, so a revival turns back on just
            // those.
            if (part.enabled)
            {
                colliders.Add(part);
                part.enabled = false;
            }
        }
        foreach (Rigidbody rig in GetComponentsInChildren<Rigidbody>())
        {
            bodies.Add(new Body { Rig = rig, Position = rig.position, Kinematic = rig.isKinematic });
            // Velocities are cleared only on non-kinematic bodies. All are then made kinematic so
            // physics stops driving them while the script sets their positions.
            if (!rig.isKinematic)
            {
                rig.velocity = Vector3.zero;
                rig.angularVelocity = Vector3.zero;
            }
            rig.isKinematic = true;
        }
    }
}

[HarmonyPatch(typeof(HealthHandler), "Die", new[] { typeof(Unit) })]
internal static class ArenaCorpseDeathPatch
{
    private static void Postfix(HealthHandler __instance)
    {
        if (!MelneRen.Selected || !ArenaSession.Current)
        {
            return;
        }
        Unit unit = __instance.GetComponentInParent<Unit>();
        // Towers and units that already carry the component are skipped, so repeated Die calls add
        // it at most once.
        if (!unit || !unit.data || !unit.data.Dead || unit.GetComponent<ArenaTower>() ||
            unit.GetComponent<ArenaCorpseSink>())
        {
            return;
        }
        unit.gameObject.AddComponent<ArenaCorpseSink>();
    }
}
