/*
 * Plays the break animation of one barrel as a temporary object and releases a Halfling from it
 * partway through. Begin copies the anchor's transform, builds a renderer for each fragment from
 * the shared assets, and registers the burst in Active. While the arena is playing, FixedUpdate
 * advances the burst's age, levels it upright within 0.10 s, spawns the Halfling once at 0.12 s,
 * samples the break poses, and destroys the object after breakSeconds. Clear and ClearAll remove
 * bursts for one scene or for every scene.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Landfall.TABS;
using UnityEngine;
using UnityEngine.SceneManagement;

internal sealed class ArenaMysteriousBarrelsBurst : MonoBehaviour
{
	/// <summary>
	/// Every live burst, so teardown can find them; OnDestroy removes each one.
	/// </summary>
	internal static readonly HashSet<ArenaMysteriousBarrelsBurst> Active = new HashSet<ArenaMysteriousBarrelsBurst>();
	private Transform[] pieces;
	private int barrel;
	private Team team;
	private Collider building;
	private Vector3 outward;
	private Vector3 startPosition;
	private Vector3 levelPosition;
	private Quaternion startRotation;
	private Quaternion levelRotation;
	private float age;
	private bool spawned;

	internal static void Begin(Transform anchor, int index, Team owner, Collider collider)
	{
		var data = ArenaMysteriousBarrelsAssets.Data;
		var go = new GameObject("Mysterious Barrels / barrel burst " + index);
		// Kept inactive until the fields are set and the first pose is applied, so FixedUpdate
		// never runs on a half-built burst.
		go.SetActive(false);
		SceneManager.MoveGameObjectToScene(go, anchor.gameObject.scene);
		go.transform.SetPositionAndRotation(anchor.position, anchor.rotation);
		go.transform.localScale = anchor.lossyScale;
		var b = go.AddComponent<ArenaMysteriousBarrelsBurst>();
		b.barrel = index;
		b.team = owner;
		b.building = collider;
		// The Halfling is launched away from the building's centre, or along the anchor's forward
		// direction when there is no collider.
		b.outward = collider ? anchor.position - collider.transform.position : anchor.forward;
		b.startPosition = go.transform.position;
		b.levelPosition = b.startPosition;
		if (collider) b.levelPosition.y = collider.transform.position.y;
		b.startRotation = go.transform.rotation;
		// Keeps only the yaw, so the barrel settles upright while still facing the same way.
		b.levelRotation = Quaternion.Euler(0f, go.transform.eulerAngles.y, 0f);
		b.pieces = new Transform[data.fragmentsPerBarrel];
		for (int i = 0; i < b.pieces.Length; i++)
		{
			var mesh = data.fragments[i].mesh;
			var piece = new GameObject(data.fragments[i].name);
			piece.transform.SetParent(go.transform, false);
			piece.AddComponent<MeshFilter>().sharedMesh = ArenaMysteriousBarrelsAssets.Meshes[mesh];
			piece.AddComponent<MeshRenderer>().sharedMaterial = ArenaMysteriousBarrelsAssets.Materials[ArenaMysteriousBarrelsAssets.MeshMaterials[mesh]];
			b.pieces[i] = piece.transform;
		}
		b.Apply();
		Active.Add(b);
		go.SetActive(true);
	}

	private void FixedUpdate()
	{
		if (!ArenaMysteriousBarrels.Playing(gameObject)) return;
		age += Time.fixedDeltaTime;
		float t = Mathf.Clamp01(age / 0.10f);
		transform.SetPositionAndRotation(
			Vector3.Lerp(startPosition, levelPosition, t),
			Quaternion.Slerp(startRotation, levelRotation, t));
		if (!spawned && age >= 0.12f)
		{
			spawned = true;
			try {
				// A spawn failure is logged instead of thrown, so the break animation still plays
				// to the end.
				ArenaMysteriousBarrelsHalfling.Spawn(transform, team, building, outward);
			} catch (Exception e) {
				MelneRen.Instance.LogBuilding("Mysterious Barrels could not release its saved Halfling: "
					+ e, true);
			}
		}
		Apply();
		if (age >= ArenaMysteriousBarrelsAssets.Data.breakSeconds)
			UnityEngine.Object.Destroy(gameObject);
	}

	private void Apply()
	{
		var data = ArenaMysteriousBarrelsAssets.Data;
		// For example, age 0.5 gives pose 15, first 15 and blend 0. At age 1.4, pose clamps to 42
		// and first is capped at 41 with blend 1, so index b lands on frame 42 and stays in range.
		float pose = Mathf.Clamp(age * data.breakFps, 0f, data.breakFrameCount - 1f);
		int first = Math.Min((int)pose, data.breakFrameCount - 2);
		float blend = pose - first;
		for (int i = 0; i < pieces.Length; i++)
		{
			// Each frame holds 39 poses, and barrel k owns slots 13k to 13k + 12.
			int a = first * data.breakNodes + barrel * data.fragmentsPerBarrel + i;
			int b = a + data.breakNodes;
			var before = ArenaMysteriousBarrelsAssets.BreakPoses[a];
			var after = ArenaMysteriousBarrelsAssets.BreakPoses[b];
			pieces[i].localPosition = Vector3.Lerp(before.Position, after.Position, blend);
			pieces[i].localRotation = Quaternion.Slerp(before.Rotation, after.Rotation, blend);
			pieces[i].localScale = Vector3.Lerp(before.Scale, after.Scale, blend);
		}
	}

	private void OnDestroy() { Active.Remove(this); }

	internal static void Clear(Scene scene)
	{
		foreach (var burst in Active.ToArray())
		{
			if (!burst || burst.gameObject.scene != scene) continue;
			// Marking the burst as spawned stops a Halfling from being released if FixedUpdate
			// runs again before the deferred Destroy takes effect.
			burst.spawned = true;
			UnityEngine.Object.Destroy(burst.gameObject);
			Active.Remove(burst);
		}
	}

	internal static void ClearAll()
	{
		foreach (var burst in Active.ToArray())
			if (burst) UnityEngine.Object.Destroy(burst.gameObject);
		Active.Clear();
	}
}
