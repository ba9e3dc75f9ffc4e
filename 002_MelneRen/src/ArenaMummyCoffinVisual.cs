/*
 * Draws a mummy coffin spell effect: it poses a coffin and its lid from a tilt matrix, rebuilds a
 * tube mesh for tentacle chains whenever they are supplied, and renders a camera-facing smoke
 * overlay. The caller sets Darkness, Suck, Pulse, Aim, Seed and Flow, then calls Apply. Apply
 * subscribes BeforeCamera to Camera.onPreCull while Darkness or Pulse is visible and unsubscribes
 * otherwise. On each accepted camera, BeforeCamera rebuilds a per-camera quad mesh from those
 * fields and submits it with Graphics.DrawMesh for that camera alone. While drawing, the component
 * registers with the scene's unit mask, and it drops the subscription and the registration on
 * disable or destroy.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using DM;
using HarmonyLib;
using Landfall.TABS;
using Landfall.TABS.GameMode;
using Landfall.TABS.UnitEditor;
using TFBGames;
using UnityEngine;

internal sealed class ArenaMummyCoffinVisual : MonoBehaviour, IArenaSpellVisual {
	/// <summary>
	/// Vertices per tentacle ring; the triangle indexing in Tentacles assumes each chain point adds
	/// exactly this many vertices.
	/// </summary>
	const int Sides = 8;
	internal Transform Coffin, Lid;
	MeshFilter tentacleFilter;
	MeshRenderer tentacleRenderer;
	Mesh tentacleMesh;
	Unit unit;
	/// <summary>
	/// Base colour for every smoke quad; Quad replaces only its alpha.
	/// </summary>
	static readonly Color32 SmokeTint = new Color32(24, 6, 40, 255);
	ArenaSpellUnitMask mask;
	bool subscribed, registered;
	/// <summary>
	/// One smoke mesh per camera, so a mesh built for one camera in onPreCull is not overwritten
	/// before another camera draws; OnDestroy destroys all of them.
	/// </summary>
	readonly Dictionary<Camera, Mesh> views = new Dictionary<Camera, Mesh>();
	Camera editorCamera;
	UnitEditorManager editor;

	internal float Darkness, Suck, Pulse;
	internal Vector3 Aim;
	internal int Seed;
	/// <summary>
	/// A negative value disables the rising smoke particles in BeforeCamera; the ray sway there
	/// still reads it as a phase.
	/// </summary>
	internal double Flow = -1;

	/// <summary>
	/// Scratch lists cleared and refilled on each rebuild: the t lists feed the tentacle mesh and
	/// the s lists the smoke mesh.
	/// </summary>
	readonly List<Vector3> tv = new List<Vector3>(), tn = new List<Vector3>();
	readonly List<int> ti = new List<int>(), si = new List<int>();
	readonly List<Vector3> sv = new List<Vector3>();
	readonly List<Vector2> su = new List<Vector2>();
	readonly List<Color32> sc = new List<Color32>();

	GameObject IArenaSpellVisual.Root {
		get { return gameObject; }
	}

	Bounds IArenaSpellVisual.Bounds {
		get {
			// Box around the coffin sized by Scale, grown to include a point 1.5 above Aim, then
			// enlarged by 3.5 * Scale in size.
			Bounds b = new Bounds(transform.position + Vector3.up * 1.3f * Scale, Vector3.one * 3.2f * Scale);
			b.Encapsulate(Aim + Vector3.up * 1.5f);
			b.Expand(3.5f * Scale);
			return b;
		}
	}

	internal float Scale {
		// Uniform scale taken from lossyScale.x; a near-zero value falls back to 1 so the 1 /
		// Scale in Tentacles cannot divide by zero.
		get { return Mathf.Abs(transform.lossyScale.x) > 0.0001f ? Mathf.Abs(transform.lossyScale.x) : 1f; }
	}

	void Awake() {
		// Children are found by name; a missing Coffin or Tentacles child makes Pose or Tentacles
		// do nothing.
		unit = GetComponentInParent<Unit>();
		Coffin = transform.Find("Coffin");
		Lid = Coffin ? Coffin.Find("Lid") : null;
		Transform t = transform.Find("Tentacles");
		if (t) {
			tentacleFilter = t.GetComponent<MeshFilter>();
			tentacleRenderer = t.GetComponent<MeshRenderer>();
		}
		if (tentacleFilter) {
			// A per-instance mesh, so coffins never share the tentacle geometry that is rebuilt on
			// every call.
			tentacleMesh = new Mesh { name = "Mummy Coffin tentacles (instance)" };
			tentacleMesh.MarkDynamic();
			tentacleFilter.sharedMesh = tentacleMesh;
		}
	}

	/// <summary>
	/// Builds the coffin's local transform by applying yaw az first, then a rotation by ax about an
	/// X axis moved 0.322 along Z, then a rotation by ay about a Z axis moved 0.396 along X, and
	/// last a lift on Y. Each pivot sits on the side given by its angle's sign; for example, ax =
	/// 10 rotates about the line at z = +0.322 instead of the origin.
	/// </summary>
	internal static Matrix4x4 Tilt(double ax, double ay, double az, double lift) {
		float sx = 0.322f * Math.Sign(ax), sy = 0.396f * Math.Sign(ay);
		return Matrix4x4.Translate(new Vector3(0f, (float)lift, 0f))
			* Matrix4x4.Translate(new Vector3(sy, 0f, 0f)) * Matrix4x4.Rotate(Quaternion.Euler(0f, 0f, (float)-ay))
			* Matrix4x4.Translate(new Vector3(-sy, 0f, 0f))
			* (Matrix4x4.Translate(new Vector3(0f, 0f, sx)) * Matrix4x4.Rotate(Quaternion.Euler((float)ax, 0f, 0f))
			* Matrix4x4.Translate(new Vector3(0f, 0f, -sx)))
			* Matrix4x4.Rotate(Quaternion.Euler(0f, (float)az, 0f));
	}

	internal void Pose(Matrix4x4 tilt, double lid) {
		if (!Coffin) {
			return;
		}
		// Only translation and rotation are taken from the matrix; column 3 holds the translation.
		Coffin.localPosition = tilt.GetColumn(3);
		Coffin.localRotation = tilt.rotation;
		if (Lid) {
			Lid.localRotation = Quaternion.Euler(0f, (float)lid, 0f);
		}
	}

	/// <summary>
	/// Rebuilds the tube mesh from world-space point chains and per-point radii, so radii[s] needs
	/// at least as many entries as chains[s]. A null or empty list hides the renderer and clears
	/// the mesh only once.
	/// </summary>
	internal void Tentacles(IList<Vector3[]> chains, IList<float[]> radii) {
		if (!tentacleMesh) {
			return;
		}
		if (chains == null || chains.Count == 0) {
			if (tentacleRenderer.enabled) {
				tentacleRenderer.enabled = false;
				tentacleMesh.Clear();
			}
			return;
		}
		tv.Clear();
		tn.Clear();
		ti.Clear();
		Matrix4x4 toLocal = transform.worldToLocalMatrix;
		float invScale = 1f / Scale;
		for (int s = 0; s < chains.Count; s++) {
			Vector3[] c = chains[s];
			float[] r = radii[s];
			// Chains with fewer than two points cannot form a segment, so they are skipped and add
			// no vertices.
			if (c == null || c.Length < 2) {
				continue;
			}
			Vector3 guide = Vector3.zero;
			int start = tv.Count;
			for (int i = 0; i < c.Length; i++) {
				// Central difference of the neighbouring points, one-sided at the ends; coincident
				// points fall back to up.
				Vector3 dir = c[Math.Min(i + 1, c.Length - 1)] - c[Math.Max(i - 1, 0)];
				if (dir.sqrMagnitude < 1e-10f) {
					dir = Vector3.up;
				}
				dir.Normalize();
				// The first ring seeds its side vector from up, or from right when the tangent is
				// vertical.
				if (i == 0) {
					guide = Vector3.Cross(dir, Vector3.up);
					if (guide.sqrMagnitude < 1e-6f) {
						guide = Vector3.Cross(dir, Vector3.right);
					}
				}
				// Removing the tangent component from the previous ring's side vector carries the
				// frame along the chain, so rings do not twist.
				guide = (guide - dir * Vector3.Dot(guide, dir)).normalized;
				Vector3 across = Vector3.Cross(dir, guide);
				// Points and ring directions are converted to local space and radii are divided by
				// Scale, because the mesh is drawn under this transform.
				Vector3 p = toLocal.MultiplyPoint3x4(c[i]);
				for (int k = 0; k < Sides; k++) {
					float a = k * Mathf.PI * 2f / Sides;
					Vector3 world = guide * Mathf.Cos(a) + across * Mathf.Sin(a);
					Vector3 n = toLocal.MultiplyVector(world).normalized;
					tv.Add(p + n * (r[i] * invScale));
					tn.Add(n);
				}
			}
			for (int i = 0; i < c.Length - 1; i++) {
				for (int k = 0; k < Sides; k++) {
					// Builds the quad between ring i (a) and ring i+1 (b), and the modulo closes
					// the tube. Example: start 0, i 0, k 7 gives a0 7, a1 0, b0 15, b1 8.
					int a0 = start + i * Sides + k, a1 = start + i * Sides + (k + 1) % Sides;
					int b0 = a0 + Sides, b1 = a1 + Sides;
					ti.Add(a0);
					ti.Add(b0);
					ti.Add(a1);
					ti.Add(a1);
					ti.Add(b0);
					ti.Add(b1);
				}
			}
		}
		tentacleMesh.Clear();
		tentacleMesh.SetVertices(tv);
		tentacleMesh.SetNormals(tn);
		tentacleMesh.SetTriangles(ti, 0);
		tentacleMesh.RecalculateBounds();
		if (!tentacleRenderer.enabled) {
			tentacleRenderer.enabled = true;
		}
	}

	internal void Apply() {
		// These thresholds match the ones BeforeCamera uses to emit quads, so the hook stays
		// subscribed only while something can be drawn.
		if (Darkness > 0.001f || Pulse > 0.02f) {
			EditorView();
			BindMask();
			// The flag stops the handler from being added twice across repeated Apply calls.
			if (!subscribed) {
				subscribed = true;
				Camera.onPreCull += BeforeCamera;
			}
		} else {
			ReleaseView();
		}
	}

	void EditorView() {
		// Runs only in unit-editor test mode while MelneRen.Selected is false.
		if (MelneRen.Selected || !UnitEditorManager.isTestingUnit) {
			return;
		}
		if (!editor) {
			editor = UnityEngine.Object.FindObjectOfType<UnitEditorManager>();
		}
		if (!editor) {
			return;
		}
		if (!editorCamera) {
			// The editor camera is read from the non-public m_Camera field through reflection and
			// then cached.
			editorCamera = AccessTools.Field(typeof(UnitEditorManager), "m_Camera").GetValue(editor) as Camera;
		}
		// The helper view component is added to the editor object only once, and only while the
		// scene has no editor simulation yet.
		if (editorCamera && ArenaSpellSimulation.Editor(gameObject.scene) == null) {
			ArenaNecromancyEditorView view = editor.GetComponent<ArenaNecromancyEditorView>();
			if (!view) {
				view = editor.gameObject.AddComponent<ArenaNecromancyEditorView>();
			}
			view.Ensure(gameObject.scene, editorCamera, transform.position);
		}
	}

	/// <summary>
	/// Follows the scene's current mask: when it changes, this visual leaves the old mask and joins
	/// the new one, so it is registered with at most one.
	/// </summary>
	void BindMask() {
		ArenaSpellUnitMask current = ArenaSpellSimulation.Mask(gameObject.scene);
		if (!ReferenceEquals(mask, current)) {
			if (registered) {
				mask?.Remove(this);
			}
			registered = false;
			mask = current;
		}
		if (mask != null && !registered) {
			mask.Add(this);
			registered = true;
		}
	}

	/// <summary>
	/// Integer hash of seed, index and channel, mapped to [0, 1] from its low 24 bits. The same
	/// arguments always give the same value, so the smoke layout stays fixed across frames for a
	/// given Seed.
	/// </summary>
	static float Hash(int seed, int i, int k) {
		unchecked {
			int h = seed * 73856093 ^ i * 19349663 ^ k * 83492791;
			h = (h ^ (int)((uint)h >> 13)) * 1540483477;
			h = h ^ (int)((uint)h >> 15);
			return ((uint)h & 0xffffff) / 16777215f;
		}
	}

	/// <summary>
	/// Smoothstep from a to b; callers pass a &lt; b.
	/// </summary>
	static float SmoothF(float a, float b, float x) {
		float t = Mathf.Clamp01((x - a) / (b - a));
		return t * t * (3f - 2f * t);
	}

	/// <summary>
	/// Appends one tinted quad spanning center ± right ± up; nearly transparent quads are dropped
	/// and add no vertices.
	/// </summary>
	void Quad(Vector3 center, Vector3 right, Vector3 up, float alpha) {
		if (alpha <= 0.003f) {
			return;
		}
		int o = sv.Count;
		Color32 c = SmokeTint;
		c.a = (byte)(255f * Mathf.Clamp01(alpha));
		sv.Add(center - right - up);
		sv.Add(center - right + up);
		sv.Add(center + right + up);
		sv.Add(center + right - up);
		su.Add(new Vector2(0f, 0f));
		su.Add(new Vector2(0f, 1f));
		su.Add(new Vector2(1f, 1f));
		su.Add(new Vector2(1f, 0f));
		for (int k = 0; k < 4; k++) {
			sc.Add(c);
		}
		si.Add(o);
		si.Add(o + 1);
		si.Add(o + 2);
		si.Add(o);
		si.Add(o + 2);
		si.Add(o + 3);
	}

	void BeforeCamera(Camera camera) {
		// The hook is static on Camera, so it can fire for a destroyed or inactive object; these
		// checks stop it then.
		if (!this || !gameObject.activeInHierarchy || !camera || !unit || !unit.data) {
			return;
		}
		ArenaSession session = ArenaSession.Current;
		// With an arena session in this scene, only that session's cameras draw. Otherwise only
		// the editor camera draws, or the main camera when there is no editor camera.
		if (session && session.gameObject.scene == gameObject.scene) {
			if (!session.UsesCamera(camera)) {
				return;
			}
		} else if (camera != (editorCamera ? editorCamera : Camera.main)) {
			return;
		}
		// Rebinding here picks up a mask that changed since Apply.
		BindMask();
		sv.Clear();
		su.Clear();
		sc.Clear();
		si.Clear();
		Vector3 c0 = camera.transform.right, c1 = camera.transform.up;
		float s = Scale;
		Transform tr = transform;
		// Horizontal facing and horizontal direction to Aim; each falls back when too short to
		// normalise, to world forward and to the facing respectively.
		Vector3 flatForward = tr.forward;
		flatForward.y = 0f;
		if (flatForward.sqrMagnitude < 1e-6f) {
			flatForward = Vector3.forward;
		}
		flatForward.Normalize();
		Vector3 toAim = Aim - tr.position;
		toAim.y = 0f;
		toAim = toAim.sqrMagnitude > 0.01f ? toAim.normalized : flatForward;
		Vector3 lit = Vector3.Cross(Vector3.up, toAim);
		Vector3 pos = tr.position;
		if (Darkness > 0.001f) {
			// m = Darkness^0.8 sizes and places the ground cone. Example: Darkness 0.5 gives m ≈
			// 0.57, which places the cone centre (0.35 + 0.57) ≈ 0.92 * s toward Aim.
			float k = Darkness, m = Mathf.Pow(k, 0.8f);
			Vector3 coneLight = pos + toAim * ((0.35f + 1.0f * m) * s) + Vector3.up * 0.02f;
			Quad(coneLight, lit * ((0.6f + 1.7f * m) * m * s), toAim * ((0.6f + 2.2f * m) * m * s),
					0.62f * k);
			Vector3 mouth = tr.TransformPoint(new Vector3(0f, 1.22f, 0.32f));
			// The mouth quad slides from inside the coffin to just in front of the mouth as
			// Darkness rises, and it faces the camera.
			Vector3 coneMouth = Vector3.Lerp(tr.TransformPoint(new Vector3(0f, 1.22f, -0.08f)),
					mouth + flatForward * (0.12f * s), k);
			Quad(coneMouth, c0 * (0.75f * k * s), c1 * (1f * k * s), 0.88f * Mathf.Min(1f, k * 1.4f));
			// Ten rays fan from -65 to +65 degrees of yaw around the aim direction. Each is
			// jittered up to ±6 degrees by Seed and sways ±14 degrees with Flow, and pitch spans
			// -8 to 38 degrees.
			for (int j = 0; j < 10; j++) {
				float yaw = (-65f + 130f * j / 9f + (Hash(Seed, j, 1) - 0.5f) * 12f + 14f * Mathf.Sin((float)Flow * 0.9f + j)) * Mathf.Deg2Rad;
				float pitch = (-8f + 46f * Hash(Seed, j, 2)) * Mathf.Deg2Rad;
				Vector3 ray = (toAim * Mathf.Cos(yaw) + lit * Mathf.Sin(yaw)) * Mathf.Cos(pitch)
						+ Vector3.up * Mathf.Sin(pitch);
				float dist = (2.4f + 1.6f * Hash(Seed, j, 3)) * k * s
						* (1f + 0.08f * Mathf.Sin((float)Flow * 5f + j));
				float rr = 0.30f * (1f + 0.6f * Hash(Seed, j, 4)) * s;
				Vector3 rc = mouth + ray * (dist * 0.42f);
				// Each ray quad turns about its own axis to face the camera.
				Vector3 right = Vector3.Cross(ray, camera.transform.position - rc).normalized;
				Quad(rc, right * rr, ray * (dist * 0.6f), 0.50f * k);
			}
			if (Flow >= 0) {
				// Particle j is drawn while Flow lies in [phase, phase + 1.13), and t is its 0–1
				// age. Example: j 0 has phase 0.033, so Flow 0.598 gives t 0.5.
				for (int j = 0; j < 46; j++) {
					double phase = 0.033 + j * 0.038;
					double t = (Flow - phase) / 1.13;
					if (t < 0 || t >= 1) {
						continue;
					}
					// While Suck is positive, particles whose phase is within Suck * 0.3 of Flow
					// are not drawn. The remaining particles are pulled toward a point inside the
					// coffin, shrinking and fading as Suck nears 1.
					if (Suck > 0f && phase > Flow - Suck * 0.3) {
						continue;
					}
					float u = (float)t;
					Vector3 start = tr.TransformPoint(new Vector3(-0.18f + 0.36f * Hash(Seed, j, 5),
							0.55f + 1.3f * Hash(Seed, j, 6), 0.05f));
					Vector3 radial = (Aim + Vector3.up * (0.6f + 0.8f * Hash(Seed, j, 7)) * s - start);
					radial.y *= 0.6f;
					// Rotates the direction 18 to 55 degrees about up, turning to alternate sides
					// for even and odd j.
					radial = Quaternion.AngleAxis(Mathf.Deg2Rad * (18f + 37f * Hash(Seed, j, 8))
							* (j % 2 == 0 ? 1 : -1) * Mathf.Rad2Deg, Vector3.up)
							* radial.normalized;
					// The first 12 particles travel 15% farther.
					float outward = (1.5f + 1.4f * Hash(Seed, j, 9)) * (j < 12 ? 1.15f : 1f) * s;
					Vector3 e0 = start + radial * (outward * (1f - Mathf.Pow(1f - u, 2.2f)))
							+ Vector3.up * (0.25f * u * s);
					e0 = Vector3.Lerp(e0, tr.TransformPoint(new Vector3(0f, 1.2f, 0.1f)), Suck);
					float esize = (0.20f + 0.72f * Mathf.Pow(u, 0.6f)) * (0.8f + 0.45f * Hash(Seed, j, 10)) * (1f - 0.9f * Suck) * s * 1.25f;
					// Fades in over the first 12% of life and fades out over the second half.
					float alpha = 0.78f * SmoothF(0f, 0.12f, u) * (1f - SmoothF(0.5f, 1f, u)) * (1f - Suck);
					float angle = (float)Flow * 0.8f + j;
					Vector3 eight = c0 * Mathf.Cos(angle) + c1 * Mathf.Sin(angle);
					Vector3 ex = -c0 * Mathf.Sin(angle) + c1 * Mathf.Cos(angle);
					Quad(e0, eight * esize, ex * esize * 1.1f, alpha);
				}
			}
		}
		if (Pulse > 0.02f) {
			// The ground ring grows from 1 to 1.75 * s as Pulse rises to 1.5; Pulse 1 gives radius
			// 1.5 * s and alpha 0.8.
			float radius = (1f + 0.5f * Mathf.Min(Pulse, 1.5f)) * s;
			Quad(pos + Vector3.up * 0.02f, tr.right * radius, tr.forward * (radius * 0.85f),
					0.80f * Mathf.Min(1f, Pulse));
		}
		// Nothing is drawn when every quad fell below the alpha cutoff.
		if (sv.Count == 0) {
			return;
		}
		Mesh mesh;
		// A cached mesh that was destroyed compares false and is replaced.
		if (!views.TryGetValue(camera, out mesh) || !mesh) {
			mesh = new Mesh { name = "Mummy Coffin black light view" };
			mesh.MarkDynamic();
			views[camera] = mesh;
		}
		mesh.Clear();
		mesh.SetVertices(sv);
		mesh.SetUVs(0, su);
		mesh.SetColors(sc);
		mesh.SetTriangles(si, 0);
		mesh.RecalculateBounds();
		// Drawn with the identity matrix because the vertices are in world space, for this camera
		// only and without shadows; the material depends on whether a mask is bound.
		Graphics.DrawMesh(mesh, Matrix4x4.identity, ArenaMummyCoffinAssets.Smoke(mask != null), 0, camera,
				0, null, UnityEngine.Rendering.ShadowCastingMode.Off, false);
	}

	/// <summary>
	/// Undoes the subscription and mask registration from Apply; repeat calls change nothing
	/// further.
	/// </summary>
	void ReleaseView() {
		if (subscribed) {
			Camera.onPreCull -= BeforeCamera;
			subscribed = false;
		}
		if (registered) {
			mask?.Remove(this);
			registered = false;
		}
		mask = null;
	}

	void OnDisable() {
		ReleaseView();
	}

	void OnDestroy() {
		ReleaseView();
		foreach (Mesh value in views.Values) {
			if (value) {
				Destroy(value);
			}
		}
		views.Clear();
		if (tentacleMesh) {
			Destroy(tentacleMesh);
		}
	}
}
