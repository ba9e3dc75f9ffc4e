/*
 * Finds the unit a mounted unit rides on and moves a whole mounted group together. Carrier accepts
 * a mount only when the carrier is alive, active, a different unit, on the same team and in the
 * same scene. Root follows carriers upward, and Shift uses Root to gather every unit belonging to
 * one top unit before translating their transforms and rigidbodies by one offset.
 */
using System;
using System.Collections.Generic;
using Landfall.TABS;
using Unity.Entities;
using Unity.Mathematics;
using UnityEngine;

/// Unit components whose transforms are nested, e.g. mounted TABS physical rigs.
internal static class ArenaMountedBody {
  internal static Unit Carrier(Unit unit) {
    if (!unit) return null;
    var mount = unit.GetComponent<Mount>();
    var data = mount && mount.IsMounted ? mount.OtherData : null;
    var carrier = data && !data.Dead ? data.unit : null;
    return carrier && carrier != unit && carrier.gameObject.activeInHierarchy && carrier.Team == unit.Team && carrier.gameObject.scene == unit.gameObject.scene ? carrier : null;
  }

  internal static Unit Root(Unit unit) {
    // The walk stops after 8 hops, so a mount cycle cannot loop forever, but a chain longer than
    // that returns a unit that still has a carrier.
    for (int n = 0; unit && n < 8; n++) { var carrier = Carrier(unit); if (!carrier) return unit; unit = carrier; }
    return unit;
  }

  internal static List<Unit> Shift(Unit unit, Vector3 delta, IList<Unit> attached = null) {
    var group = new List<Unit>(); var seen = new HashSet<Unit>(); Add(unit);
    if (attached != null) foreach (var rider in attached) if (Root(rider) == unit) Add(rider);
    // The group is scanned while it grows. Child units are added unconditionally, while spawned
    // objects and riders are added only when their root is the given unit.
    for (int i = 0; i < group.Count; i++) { var member = group[i];
      foreach (var linked in member.GetComponentsInChildren<Unit>(true)) Add(linked);
      foreach (var adopted in member.spawnedObjects ?? Array.Empty<GameObject>()) if (adopted) foreach (var attachedUnit in adopted.GetComponentsInChildren<Unit>(true)) if (Root(attachedUnit) == unit) Add(attachedUnit);
      var holder = member.GetComponent<RiderHolder>(); if (holder && holder.riders != null) foreach (var rider in holder.riders) if (rider) foreach (var linked in rider.GetComponentsInChildren<Unit>(true)) if (Root(linked) == unit) Add(linked);
    }
    var bodies = new List<Rigidbody>(); var first = new List<Vector3>(); var dynamicBodies = new HashSet<Rigidbody>();
    // Body positions are captured before any transform moves, because moving a parent drags its
    // child bodies along.
    foreach (var member in group) foreach (var body in member.GetComponentsInChildren<Rigidbody>(true)) if (body && dynamicBodies.Add(body)) { bodies.Add(body); first.Add(body.position); }
    // Only members not nested under another member are moved, since moving a nested one as well
    // would shift it twice.
    foreach (var member in group) { var containedByGroup = false; foreach (var owner in group) if (owner != member && member.transform.IsChildOf(owner.transform)) { containedByGroup = true; break; } if (!containedByGroup) member.transform.position += delta; }
    // Each body is set from its captured position, so it ends exactly one delta away even if a
    // parent move already shifted it.
    for (int i = 0; i < bodies.Count; i++) bodies[i].position = first[i] + delta;
    return group;
    void Add(Unit member) { if (member && seen.Add(member)) group.Add(member); }
  }
}
