/*
 * Launches a unit out of a building for a short time. Begin turns off fall damage, makes the
 * unit's colliders ignore the building's colliders, and gives each non-kinematic rigidbody an
 * outward and upward push. After 0.85 s of playing time the component destroys itself, and
 * OnDestroy restores both settings.
 */
using System.Linq;
using Landfall.TABS;
using UnityEngine;

internal sealed class ArenaMysteriousBarrelsPop : MonoBehaviour
{
	private Unit unit;
	private Collider[] buildings;
	private Collider[] colliders;
	private bool fallDamage;
	private float age;

	internal void Begin(Unit actor, Collider owner, Vector3 direction)
	{
		unit = actor;
		fallDamage = unit.data.takeFallDamage;
		unit.data.takeFallDamage = false;
		var building = owner ? owner.GetComponentInParent<ArenaPlaceableBuilding>() : null;
		// Uses all of the building's damage bodies when there is a building, otherwise the single
		// given collider, otherwise nothing.
		buildings = building ? building.DamageBodies.ToArray() : owner ? new[] { owner } : new Collider[0];
		direction.y = 0f;
		// The direction is flattened, and if it is shorter than 0.1 it falls back to the unit's
		// forward direction.
		if (direction.sqrMagnitude < 0.01f) direction = actor.transform.forward;
		direction.Normalize();
		var roots = ArenaDeploymentCollision.Roots(actor).ToArray();
		colliders = roots.SelectMany(r => r.GetComponentsInChildren<Collider>()).Distinct().ToArray();
		foreach (var body in buildings) if (body)
			foreach (var unitBody in colliders)
				if (unitBody && unitBody != body) Physics.IgnoreCollision(unitBody, body, true);
		foreach (var rigidbody in roots.SelectMany(r => r.GetComponentsInChildren<Rigidbody>()).Distinct())
			if (rigidbody && !rigidbody.isKinematic)
				rigidbody.velocity = direction * 1.6f + Vector3.up * 3.6f;
	}

	private void FixedUpdate()
	{
		// If the unit is gone, the component is destroyed at once; OnDestroy then restores only
		// what still exists.
		if (!unit || !unit.data) { Destroy(this); return; }
		if (!ArenaMysteriousBarrels.Playing(gameObject)) return;
		age += Time.fixedDeltaTime;
		if (age >= 0.85f) Destroy(this);
	}

	private void OnDestroy()
	{
		if (unit && unit.data) unit.data.takeFallDamage = fallDamage;
		if (buildings != null && colliders != null)
			foreach (var body in buildings) if (body)
				foreach (var unitBody in colliders)
					if (unitBody && unitBody != body) Physics.IgnoreCollision(unitBody, body, false);
	}
}
