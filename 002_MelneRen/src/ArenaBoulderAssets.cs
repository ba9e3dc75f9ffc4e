/*
 * Builds the boulder materials, draws the aiming lane, and applies hold, stun and slow effects to
 * units. ArenaBoulderRendering turns a source material into a Standard material, either opaque
 * stone or a translucent ghost. ArenaBoulderPreview advances a spin clock once per frame and
 * rebuilds its lane mesh only when range or radius change. It draws the lane and returns the
 * transform for the rolling ghost. ArenaBoulderStatus is a per-unit component kept in a static
 * map. The Harmony patches read that map, so SetActive requests, movement input and attacks obey a
 * locked or slowed unit.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

internal static class ArenaBoulderRendering
{
	internal const string Revision = "boulder-even-albedo-depth-3";

	/// <summary>
	/// The preview uses fade mode with alpha blending, no depth writes and queue 3100. Otherwise
	/// the material is opaque with depth writes and queue 2000; any queue of 0 or more overrides
	/// both. Emission is copied only when the source has it enabled. The HideAndDontSave result is
	/// left to the caller to destroy.
	/// </summary>
	internal static Material Create(Material source, bool preview = false, int queue = -1)
	{
		Shader standard = Shader.Find("Standard");
		if (!standard) throw new InvalidOperationException("The native Boulder surface shader is unavailable.");
		var material = new Material(standard) {
			name = preview ? "Boulder placement ghost" : "Boulder solid stone", hideFlags = HideFlags.HideAndDontSave,
			color = source.HasProperty("_Color") ? source.color : Color.white,
			mainTexture = source.mainTexture, mainTextureScale = source.mainTextureScale,
			mainTextureOffset = source.mainTextureOffset,
			renderQueue = queue >= 0 ? queue : preview ? 3100 : 2000
		};
		material.SetFloat("_Mode", preview ? 2 : 0);
		material.SetFloat("_Glossiness", .12f);
		material.SetFloat("_Metallic", 0f);
		material.SetInt("_SrcBlend", preview ? (int)UnityEngine.Rendering.BlendMode.SrcAlpha : (int)UnityEngine.Rendering.BlendMode.One);
		material.SetInt("_DstBlend", preview ? (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha : (int)UnityEngine.Rendering.BlendMode.Zero);
		material.SetInt("_ZWrite", preview ? 0 : 1);
		material.SetInt("_Cull", (int)UnityEngine.Rendering.CullMode.Back);
		material.SetOverrideTag("RenderType", preview ? "Transparent" : "Opaque");
		material.DisableKeyword("_ALPHATEST_ON"); material.DisableKeyword("_ALPHAPREMULTIPLY_ON");
		if (preview) material.EnableKeyword("_ALPHABLEND_ON"); else material.DisableKeyword("_ALPHABLEND_ON");
		if (source.IsKeywordEnabled("_EMISSION")) {
			material.SetTexture("_EmissionMap", source.GetTexture("_EmissionMap"));
			material.SetColor("_EmissionColor", source.GetColor("_EmissionColor"));
			material.EnableKeyword("_EMISSION");
		}
		return material;
	}
	/// <summary>
	/// Darkens the albedo and adds the main texture as grey emission, so the stone texture stays
	/// visible under weak lighting. Excluding it from global illumination keeps the emission from
	/// lighting other objects.
	/// </summary>
	internal static Material Stone(Material source, int queue = -1)
	{
		Material material = Create(source, queue: queue);
		material.color = new Color(.35f, .35f, .35f, 1f);
		material.EnableKeyword("_EMISSION");
		material.SetTexture("_EmissionMap", source.mainTexture);
		material.SetColor("_EmissionColor", new Color(.65f, .65f, .65f));
		material.globalIlluminationFlags = MaterialGlobalIlluminationFlags.None;
		return material;
	}
}

internal sealed class ArenaBoulderPreview : IDisposable
{
	readonly Material material;
	readonly Mesh lane = new Mesh { name = "Boulder targeting lane", hideFlags = HideFlags.HideAndDontSave };
	readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
	/// <summary>
	/// -1 sentinels force a Build on the first Draw.
	/// </summary>
	float elapsed, previousRange = -1f, previousRadius = -1f;
	/// <summary>
	/// Several Draw calls in one frame, such as one per camera, advance the spin clock only once.
	/// </summary>
	int frame = -1;
	internal ArenaBoulderPreview()
	{
		Material source = new Material(Shader.Find("UI/Default")) { name = "Boulder placement travel area", color = Color.white };
		// The temporary source is destroyed even if creation throws.
		try { material = ArenaSpellRendering.Create(source, 4997); } finally { UnityEngine.Object.Destroy(source); }
	}
	internal Matrix4x4 Draw(Camera camera, int side, Landfall.TABS.UnitBlueprint bp, Vector3 point, Matrix4x4 anchor)
	{
		ArenaBoulderAssets.Ensure();
		float size = ArenaSpellPlacement.Size(bp), visual = size * ArenaBoulderRules.ModelScale;
		float radius = ArenaBoulderRules.HitRadius(ArenaCardStats.Radius(bp));
		if (frame != Time.frameCount) {
			// Keeps elapsed in loop units, so the ghost appears to roll at the card's speed.
			elapsed += Time.deltaTime * ArenaCardStats.Speed(bp) /
				(ArenaBoulderAssets.Data.rollingDistance / ArenaBoulderAssets.Data.loopSeconds * size);
			frame = Time.frameCount;
		}
		float visualTime = elapsed / (ArenaBoulderAssets.Data.loopSeconds * ArenaBoulderRules.ModelScale);
		ArenaSession session = ArenaSession.Current;
		int direction = side == 0 ? 1 : -1; float range = TravelDistance(session, side, bp, point);
		// The mesh is rebuilt only when range or radius moves by more than .001.
		if (Mathf.Abs(range - previousRange) > .001f || Mathf.Abs(radius - previousRadius) > .001f) { Build(range, radius); previousRange = range; previousRadius = radius; }
		Color color = side == 0 ? new Color(1f, .78f, .65f, .85f) : new Color(.64f, .87f, 1f, .85f);
		block.SetColor("_Color", color);
		// Build lays the lane along local +z. LookRotation turns that axis toward +x for side 0
		// and -x otherwise, and the lane sits slightly above the ground.
		Quaternion facing = Quaternion.LookRotation(new Vector3(direction, 0f, 0f));
		Matrix4x4 laneMatrix = Matrix4x4.TRS(point + Vector3.up * .025f, facing, Vector3.one);
		Graphics.DrawMesh(lane, laneMatrix, material, ArenaSession.PreviewLayer(side), camera, 0, block,
			UnityEngine.Rendering.ShadowCastingMode.Off, false);
		Vector3 laneCenter = point + new Vector3(direction * range * .5f, 1.7f * visual, 0f);
		// The bounds cover the whole lane plus the radius on each side, 3.7 model scales high.
		session.SpellUnitMask?.PreviewBounds(camera, new Bounds(laneCenter, new Vector3(range + radius * 2f, 3.7f * visual, radius * 2f)));
		// Lifts the ghost by the support curve, spins it about x one full turn per visual loop,
		// and scales it to the model size.
		return anchor * Matrix4x4.TRS(new Vector3(0f, ArenaBoulderAssets.Support(visualTime) * visual, 0f),
			Quaternion.Euler(visualTime * 360f, 0f, 0f), Vector3.one * visual);
	}
	/// <summary>
	/// Builds in local space: x spans ±radius across the lane and z runs from 0 to range. Every
	/// vertex carries its own alpha in vertex colour.
	/// </summary>
	void Build(float range, float radius)
	{
		var points = new List<Vector3>(); var colors = new List<Color>(); var indices = new List<int>();
		void Triangle(Vector3 a, Vector3 b, Vector3 c, float alpha) {
			var index = points.Count; points.Add(a); points.Add(b); points.Add(c);
			for (int i = 0; i < 3; i++) colors.Add(new Color(1f, 1f, 1f, alpha));
			indices.Add(index); indices.Add(index + 1); indices.Add(index + 2);
			// Each triangle is added in both windings so it shows from either side.
			indices.Add(index); indices.Add(index + 2); indices.Add(index + 1);
		}
		void Quad(float x0, float z0, float x1, float z1, float alpha) {
			Triangle(new Vector3(x0, 0f, z0), new Vector3(x0, 0f, z1), new Vector3(x1, 0f, z1), alpha);
			Triangle(new Vector3(x0, 0f, z0), new Vector3(x1, 0f, z1), new Vector3(x1, 0f, z0), alpha);
		}
		void Cap(float center, bool forward) {
			// Example: radius 1.3 gives 1.3 * .035 = .0455, inside the [.045, .09] clamp.
			const int Segments = 32; float sign = forward ? 1 : -1; float edge = Mathf.Clamp(radius * .035f, .045f, .09f);
			for (int i = 0; i < Segments; i++) {
				float a = Mathf.PI * i / Segments, b = Mathf.PI * (i + 1) / Segments;
				var p0 = new Vector3(Mathf.Cos(a) * radius, 0f, center + sign * Mathf.Sin(a) * radius);
				var p1 = new Vector3(Mathf.Cos(b) * radius, 0f, center + sign * Mathf.Sin(b) * radius);
				Triangle(new Vector3(0, 0, center), p0, p1, .075f);
				var p2 = new Vector3(Mathf.Cos(a) * (radius - edge), 0f, center + sign * Mathf.Sin(a) * (radius - edge));
				var p3 = new Vector3(Mathf.Cos(b) * (radius - edge), 0f, center + sign * Mathf.Sin(b) * (radius - edge));
				// The front cap's rim is brighter than the rear cap's.
				float alpha = forward ? .85f : .4f; Triangle(p0, p2, p3, alpha); Triangle(p0, p3, p1, alpha);
			}
		}
		Quad(-radius, 0, radius, range, .075f);
		float borderEdge = Mathf.Clamp(radius * .035f, .045f, .09f);
		// Dashed border strips .38 long every .65; range 2 gives dashes at 0–.38, .65–1.03,
		// 1.3–1.68 and 1.95–2.
		for (float z = 0; z < range; z += .65f) {
			float end = Mathf.Min(range, z + .38f);
			Quad(-radius, z, -radius + borderEdge, end, .65f); Quad(radius - borderEdge, z, radius, end, .65f);
		}
		Cap(0, false); Cap(range, true);
		// The arrow tip is the apex of the front cap. Its half-width w is the smaller of .75
		// radius and .4 tip, with a narrow shaft behind the head.
		float tip = range + radius;
		if (tip > .5f) {
			float w = Mathf.Min(radius * .75f, tip * .4f), neck = tip - w;
			Quad(-w * .18f, Mathf.Max(0f, neck - w), w * .18f, neck, .25f);
			Triangle(new Vector3(-w, 0f, neck), new Vector3(0f, 0f, tip), new Vector3(w, 0f, neck), .28f);
		}
		// Chevrons every 1.8 from z 1.1; a range under 1.6 has none.
		for (float z = 1.1f; z < range - .5f; z += 1.8f) {
			float x = Mathf.Min(.55f, radius * .48f);
			Triangle(new Vector3(-x, 0f, z - .2f), new Vector3(0f, 0f, z + .2f), new Vector3(0f, 0f, z + .08f), .32f);
			Triangle(new Vector3(x, 0f, z - .2f), new Vector3(0f, 0f, z + .08f), new Vector3(0f, 0f, z + .2f), .32f);
		}
		lane.Clear(); lane.SetVertices(points); lane.SetColors(colors); lane.SetTriangles(indices, 0); lane.RecalculateBounds();
	}
	public void Dispose() { if (lane) UnityEngine.Object.Destroy(lane); if (material) UnityEngine.Object.Destroy(material); }

	/// <summary>
	/// The side index is cast to the team to get the session's boulder distance, then clipped along
	/// that side's direction.
	/// </summary>
	internal static float TravelDistance(ArenaSession session, int side, Landfall.TABS.UnitBlueprint bp, Vector3 point)
		=> ArenaBoulderRules.ClippedDistance(ArenaCardStats.Range(bp, session.BoulderDistance((Landfall.TABS.Team)side)),
			point.x, side == 0 ? 1 : -1, 24.741934f);
}

/// <summary>
/// The high execution order runs its updates after most components, so its input zeroing and
/// velocity clearing happen last.
/// </summary>
[DefaultExecutionOrder(16000)]
internal sealed class ArenaBoulderStatus : MonoBehaviour
{
	/// <summary>
	/// Each source holds the unit until released; adding a source twice has no extra effect.
	/// </summary>
	readonly HashSet<object> holds = new HashSet<object>();
	Landfall.TABS.Unit unit; Rigidbody[] bodies; float stun, slow, visualElapsed, slowAmount = .1f, slowLength = 3f;
	/// <summary>
	/// ownsActive means this component switched the unit API off and must restore it. writingActive
	/// marks its own SetActive calls, so the prefix lets them through.
	/// </summary>
	bool ownsActive, restoreActive, writingActive; GameObject halo; Renderer haloRenderer;
	readonly MaterialPropertyBlock block = new MaterialPropertyBlock();
	/// <summary>
	/// Example: amount .1 with 1.5 of 3 seconds left gives .95. The .001 floor avoids dividing by
	/// zero.
	/// </summary>
	float SlowScale => 1f - slowAmount * Mathf.Clamp01(slow / Mathf.Max(.001f, slowLength));
	internal bool Locked => holds.Count > 0 || stun > 0f;
	internal static bool Any => active.Count > 0;
	internal static bool Blocks(Landfall.TABS.Unit unit)
		=> active.Count > 0 && unit && ArenaSpellSimulation.Active(unit.gameObject.scene) && active.TryGetValue(unit, out ArenaBoulderStatus status) && status && status.Locked;
	internal static float SpeedScale(Landfall.TABS.Unit unit)
		=> active.Count <= 0 || !unit || !ArenaSpellSimulation.Active(unit.gameObject.scene)
			|| !active.TryGetValue(unit, out ArenaBoulderStatus status) || !status ? 1f : status.SlowScale;
	/// <summary>
	/// Reuses a live entry; otherwise adds a component and replaces any destroyed entry. The unit
	/// must not be null.
	/// </summary>
	internal static ArenaBoulderStatus Get(Landfall.TABS.Unit unit, Rigidbody[] bodies)
	{
		if (active.TryGetValue(unit, out ArenaBoulderStatus existing) && existing) return existing;
		var status = unit.gameObject.AddComponent<ArenaBoulderStatus>(); status.unit = unit; status.bodies = bodies; active[unit] = status; return status;
	}
	void Lock()
	{
		if (ownsActive) return;
		// The prior Active state is recorded only by the first lock, so nested locks keep the
		// original value.
		ownsActive = true; restoreActive = unit.api && unit.api.Active; WriteActive(false);
		if (unit.Input) unit.Input.inputDirection = Vector3.zero;
	}
	void WriteActive(bool value)
	{
		if (!unit || !unit.api) return;
		writingActive = true;
		try { unit.api.SetActive(value); } finally { writingActive = false; }
	}
	void Restore()
	{
		if (!ownsActive) return; ownsActive = false;
		// Dead units and units still waiting to deploy are not reactivated.
		if (unit && unit.data && !unit.data.Dead
			&& (!unit.GetComponent<ArenaUnitDeployment>() || !unit.GetComponent<ArenaUnitDeployment>().Waiting))
			WriteActive(restoreActive);
	}
	internal void Hold(object source) { Lock(); holds.Add(source); ArenaSightRange.Release(unit); }
	/// <summary>
	/// Zero, negative or NaN durations are ignored. The longer of the current and new stun wins,
	/// and the halo animation restarts.
	/// </summary>
	internal void Stun(float seconds) { if (!(seconds > 0f)) return; Lock(); stun = Mathf.Max(stun, seconds); visualElapsed = 0f; CreateHalo(); ArenaSightRange.Release(unit); }
	internal void Release(object source, bool finish, float seconds = ArenaBoulderRules.StunSeconds)
	{
		if (!holds.Remove(source)) return;
		// Releasing with finish turns the ended hold into a stun; an unknown source does nothing.
		if (finish && seconds > 0f) { stun = Mathf.Max(stun, seconds); visualElapsed = 0f; CreateHalo(); }
		if (!Locked) Restore();
	}
	internal void Slow(float amount = ArenaBoulderRules.Slow, float seconds = ArenaBoulderRules.SlowSeconds)
	{
		// Replaces any earlier slow rather than stacking, and restarts its full length.
		slowAmount = Mathf.Clamp01(amount); slowLength = Mathf.Max(0f, seconds); slow = slowLength;
	}
	internal static void ActiveRequest(Landfall.TABS.AI.UnitAPI api, ref bool requested)
	{
		if (active.Count == 0) return;
		Landfall.TABS.Unit actor = ArenaUnitAccess.Actor(api);
		if (!actor || !active.TryGetValue(actor, out ArenaBoulderStatus status) || !status || !status.ownsActive || status.writingActive) return;
		// Outside requests during a lock are remembered for Restore and forced to false.
		status.restoreActive = requested; if (status.Locked) requested = false;
	}
	internal static void Movement(Landfall.TABS.AI.UnitAPI api)
	{
		if (active.Count == 0) return;
		Landfall.TABS.Unit actor = ArenaUnitAccess.Actor(api);
		if (!actor || !actor.Input || !active.TryGetValue(actor, out ArenaBoulderStatus status) || !status) return;
		// Runs after SetMovementSpeed, so the final input is zeroed while locked or scaled by the
		// slow.
		actor.Input.inputDirection = status.Locked ? Vector3.zero : actor.Input.inputDirection * status.SlowScale;
	}
	void FixedUpdate()
	{
		ArenaSession session = ArenaSession.Current;
		// The component removes itself once the unit is gone or dead, or the simulation is
		// inactive. A paused simulation only freezes its timers.
		if (!unit || !unit.data || unit.data.Dead || !ArenaSpellSimulation.Active(gameObject.scene)) { Destroy(this); return; }
		if (!ArenaSpellSimulation.Playing(gameObject.scene)) return;
		float dt = Time.fixedDeltaTime;
		if (stun > 0f) { stun = Mathf.Max(0, stun - dt); visualElapsed += dt; }
		// The slow timer pauses while the unit is locked.
		if (!Locked) slow = Mathf.Max(0, slow - dt);
		if (Locked) {
			WriteActive(false);
			if (unit.Input) unit.Input.inputDirection = Vector3.zero;
			// During a plain stun with no holds, horizontal velocity is cleared each step and
			// vertical velocity is kept. Held units keep their velocity.
			if (holds.Count == 0)
			foreach (Rigidbody body in bodies)
				if (body && !body.isKinematic) { Vector3 velocity = body.velocity; velocity.x = velocity.z = 0; body.velocity = velocity; }
		} else Restore();
		if (stun <= 0f && halo) { Destroy(halo); halo = null; }
		// Removing itself triggers OnDestroy, which drops the map entry.
		if (!Locked && slow <= 0f) Destroy(this);
	}
	void CreateHalo()
	{
		if (halo) return; ArenaBoulderAssets.Ensure();
		halo = new GameObject("Boulder stun — stars and halo"); halo.transform.SetParent(transform, false);
		halo.AddComponent<MeshFilter>().sharedMesh = ArenaBoulderAssets.Halo;
		haloRenderer = halo.AddComponent<MeshRenderer>(); haloRenderer.sharedMaterial = ArenaBoulderAssets.HaloMaterial;
		haloRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off; haloRenderer.receiveShadows = false;
	}
	void LateUpdate()
	{
		if (!halo || !unit || !unit.data) return;
		Transform head = unit.data.head;
		float sizeMultiplier = unit.unitBlueprint ? Mathf.Clamp(unit.unitBlueprint.sizeMultiplier, .7f, 1.6f) : 1f;
		Vector3 origin = head ? head.position : unit.data.mainRig.position + Vector3.up;
		halo.transform.position = origin + Vector3.up * (.42f * sizeMultiplier + .025f * Mathf.Sin(visualElapsed * 10f));
		halo.transform.rotation = Quaternion.Euler(14f, visualElapsed * 210f, 0f);
		// Fades in over .08 s after a stun starts and out over its last .16 s. For example, .08 s
		// left gives .5 for alpha and scale .9.
		float appearance = Mathf.Min(1f, Mathf.Min(visualElapsed / .08f, stun / .16f));
		halo.transform.localScale = Vector3.one * sizeMultiplier * Mathf.Lerp(.8f, 1f, appearance);
		block.SetColor("_Color", new Color(1f, .82f, .16f, Mathf.Clamp01(appearance)));
		haloRenderer.SetPropertyBlock(block);
	}
	/// <summary>
	/// Holds and stun are cleared before Restore. The reference null check removes the entry even
	/// after the unit object has been destroyed.
	/// </summary>
	void OnDestroy() { holds.Clear(); stun = 0; Restore(); if (halo) Destroy(halo); if (!(unit is null)) active.Remove(unit); }
	internal static void Clear(UnityEngine.SceneManagement.Scene scene)
	{
		// Statuses are collected first, because removing dictionary entries while enumerating
		// would throw.
		var victims = new List<ArenaBoulderStatus>();
		foreach (KeyValuePair<Landfall.TABS.Unit, ArenaBoulderStatus> pair in active)
			if (pair.Value && pair.Value.gameObject.scene == scene) victims.Add(pair.Value);
		foreach (ArenaBoulderStatus status in victims) { status.holds.Clear(); status.stun = status.slow = 0; status.Restore(); active.Remove(status.unit); Destroy(status); }
	}
	/// <summary>
	/// A single map shared by every scene; Clear removes only one scene's entries.
	/// </summary>
	static readonly Dictionary<Landfall.TABS.Unit, ArenaBoulderStatus> active = new Dictionary<Landfall.TABS.Unit, ArenaBoulderStatus>();
}

[HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), nameof(Landfall.TABS.AI.UnitAPI.SetActive))]
internal static class ArenaBoulderActivePatch
{
	static void Prefix(Landfall.TABS.AI.UnitAPI __instance, ref bool __0) => ArenaBoulderStatus.ActiveRequest(__instance, ref __0);
}
[HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.AI.UnitAPI), nameof(Landfall.TABS.AI.UnitAPI.SetMovementSpeed))]
internal static class ArenaBoulderMovementPatch
{
	/// <summary>
	/// The low priority makes this postfix run after others, so it scales their final input.
	/// </summary>
	[HarmonyLib.HarmonyPriority(-100)]
	static void Postfix(Landfall.TABS.AI.UnitAPI __instance) => ArenaBoulderStatus.Movement(__instance);
}
[HarmonyLib.HarmonyPatch(typeof(Landfall.TABS.Unit), nameof(Landfall.TABS.Unit.Attack))]
internal static class ArenaBoulderAttackPatch
{
	/// <summary>
	/// Returning false skips the original Attack for a locked unit.
	/// </summary>
	static bool Prefix(Landfall.TABS.Unit __instance) => !ArenaBoulderStatus.Blocks(__instance);
}
[HarmonyLib.HarmonyPatch(typeof(WeaponHandler), nameof(WeaponHandler.Attack))]
internal static class ArenaBoulderWeaponPatch
{
	/// <summary>
	/// The Any check skips the parent lookup when no unit has a status.
	/// </summary>
	static bool Prefix(WeaponHandler __instance)
		=> !ArenaBoulderStatus.Any || !ArenaBoulderStatus.Blocks(__instance.GetComponentInParent<Landfall.TABS.Unit>());
}
