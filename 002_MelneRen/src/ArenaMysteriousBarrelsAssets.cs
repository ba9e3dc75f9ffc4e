/*
 * Loads and validates the Mysterious Barrels building assets once, then keeps them in static
 * fields that the model, burst and placement code share. Ensure reads a JSON definition and checks
 * each binary file it names against that file's hash entry. It then builds the texture, materials,
 * meshes, a looping pose table and a break pose table, and finishes with the card icon, a
 * placement box and per-body collision bounds. Every Unity object it creates is tracked so that
 * Release can destroy them all, and any failure during loading calls Release before rethrowing.
 * Model and the burst code read these tables only after Ensure has succeeded.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using Newtonsoft.Json;

internal static class ArenaMysteriousBarrelsAssets
{
	/// <summary>
	/// Assigned last in Ensure, so a non-null value means every other table is fully built; Ensure
	/// also uses it as its already-loaded check.
	/// </summary>
	internal static Definition Data { get; private set; }
	internal static Sprite Icon { get; private set; }
	internal static Mesh[] Meshes;
	internal static Material[] Materials;
	/// <summary>
	/// Parallel to Meshes: entry i is the index into Materials used by mesh i.
	/// </summary>
	internal static int[] MeshMaterials;
	/// <summary>
	/// Looping animation in frame-major order: the pose of node n at frame f sits at f *
	/// nodes.Length + n.
	/// </summary>
	internal static Pose[] Poses;
	/// <summary>
	/// Break animation in the same frame-major layout, with breakNodes poses per frame.
	/// </summary>
	internal static Pose[] BreakPoses;
	internal static Mesh PlacementMesh { get; private set; }
	internal static string Revision { get; private set; }
	/// <summary>
	/// Three boxes, one per barrel body, built by MeasureBodies from the loop animation.
	/// </summary>
	internal static Bounds[] CollisionBodies { get; private set; }
	/// <summary>
	/// Every Unity object created by Ensure, so that Release can destroy them together.
	/// </summary>
	private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

	/// <summary>
	/// One node's transform for one frame; MeasureBodies treats a Visible value at or below zero as
	/// hidden.
	/// </summary>
	internal struct Pose { internal Vector3 Position, Scale; internal Quaternion Rotation; internal float Visible; }
	internal sealed class Part { public int node, mesh; }
	internal sealed class Fragment { public int mesh; public string name; }
	internal sealed class Surface { public string name; public float roughness, metallic; }
	internal sealed class Definition
	{
		public int schema, frameCount, meshes;
		public float fps, loopSeconds, heroSeconds;
		public string geometry, motion, texture;
		public string geometrySHA256, motionSHA256, textureSHA256;
		public string[] nodes;
		public Part[] meshInstances;
		public Surface[] materials;
		public float[] boundsMin, boundsMax;
		public string breakMotion, breakMotionSHA256;
		public int breakFrameCount, breakNodes, fragmentsPerBarrel;
		public float breakFps, breakSeconds;
		public Fragment[] fragments;
	}

	/// <summary>
	/// Assets are looked up in Assets/Buildings/MysteriousBarrels beside the mod assembly's file.
	/// </summary>
	internal static string DirectoryPath => Path.Combine(
		Path.GetDirectoryName(typeof(MelneRen).Assembly.Location), "Assets", "Buildings", "MysteriousBarrels");

	/// <summary>
	/// Needs at least three elements; Ensure checks that boundsMin and boundsMax have exactly
	/// three.
	/// </summary>
	internal static Vector3 Vector(float[] a) { return new Vector3(a[0], a[1], a[2]); }
	private static T Own<T>(T value) where T : UnityEngine.Object { owned.Add(value); return value; }

	private static bool Finite(float x) { return !float.IsNaN(x) && !float.IsInfinity(x); }
	/// <summary>
	/// Reads a file only when its name is a bare filename with no directory part, and returns the
	/// bytes only if their hash equals the expected one, ignoring case.
	/// </summary>
	private static byte[] Checked(string name, string hash)
	{
		if (string.IsNullOrEmpty(name) || Path.GetFileName(name) != name)
			throw new InvalidDataException("Invalid Mysterious Barrels asset filename.");
		var path = Path.Combine(DirectoryPath, name);
		var bytes = File.ReadAllBytes(path);
		if (!string.Equals(ArenaPreviewDisk.Hash(bytes), hash, StringComparison.OrdinalIgnoreCase))
			throw new InvalidDataException("Mysterious Barrels asset hash mismatch: " + name);
		return bytes;
	}

	/// <summary>
	/// Can be called repeatedly: it returns at once after a successful load, and a failed load
	/// leaves Data null so the next call starts over.
	/// </summary>
	internal static void Ensure()
	{
		if (Data != null) return;
		try
		{
			string json = File.ReadAllText(Path.Combine(DirectoryPath, "MysteriousBarrels.json"));
			var d = JsonConvert.DeserializeObject<Definition>(json);
			// 181 frames matches the timing: 6 s at 30 fps gives 180 intervals, plus one frame to
			// include both ends.
			if (d == null || d.schema != 1 || d.frameCount != 181 || d.nodes == null || d.nodes.Length != 7
				|| d.meshes < 1 || d.meshes > 128 || d.materials == null || d.materials.Length < 1
				|| d.materials.Length > 32 || d.meshInstances == null || d.meshInstances.Length > 512
				|| d.boundsMin?.Length != 3 || d.boundsMax?.Length != 3 || Math.Abs(d.loopSeconds - 6f) > 0.00001f
				|| d.fps != 30f) throw new InvalidDataException("Invalid six-second Mysterious Barrels definition.");
			var geometry = Checked(d.geometry, d.geometrySHA256);
			var motion = Checked(d.motion, d.motionSHA256);
			var texture = Checked(d.texture, d.textureSHA256);
			// A mip-mapped texture shared by every material; LoadImage replaces the 2×2
			// placeholder size with the image's own size.
			var diffuse = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true) {
				name = "Mysterious Barrels shared albedo", wrapMode = TextureWrapMode.Clamp,
				hideFlags = HideFlags.HideAndDontSave
			});
			if (!ImageConversion.LoadImage(diffuse, texture, true))
				throw new InvalidDataException("Invalid Mysterious Barrels albedo.");
			Materials = new Material[d.materials.Length];
			var standard = Shader.Find("Standard");
			if (!standard) throw new InvalidOperationException("The native Standard shader is unavailable.");
			for (int i = 0; i < Materials.Length; i++)
			{
				var surface = d.materials[i];
				var material = Own(new Material(standard) {
					name = "Mysterious Barrels / " + surface.name, color = Color.white,
					mainTexture = diffuse, enableInstancing = true, hideFlags = HideFlags.HideAndDontSave
				});
				// Roughness is inverted into the Standard shader's glossiness, so roughness 0.3
				// gives glossiness 0.7; both inputs are clamped to 0..1 first.
				material.SetFloat("_Metallic", Mathf.Clamp01(surface.metallic));
				material.SetFloat("_Glossiness", 1f - Mathf.Clamp01(surface.roughness));
				Materials[i] = material;
			}
			Meshes = new Mesh[d.meshes];
			MeshMaterials = new int[d.meshes];
			using (var stream = new MemoryStream(geometry))
			using (var reader = new BinaryReader(stream))
			{
				// Every geometry float must be finite and have a magnitude of at most 100.
				float Read() { float x = reader.ReadSingle(); if (!Finite(x) || Math.Abs(x) > 100f)
					throw new InvalidDataException("Invalid Mysterious Barrels geometry value."); return x; }
				// The header must hold a fixed magic value, version 1, and a mesh count equal to
				// the definition's.
				if (reader.ReadUInt32() != 0x314D4D47u || reader.ReadInt32() != 1
					|| reader.ReadInt32() != d.meshes) throw new InvalidDataException("Invalid Mysterious Barrels geometry header.");
				for (int i = 0; i < d.meshes; i++)
				{
					string name = reader.ReadString();
					// Each mesh record holds a length-prefixed name, material index, vertex count
					// and index count, followed by vertexCount × 8 floats (position, normal, UV)
					// and then indexCount ints.
					int material = reader.ReadInt32(), vertexCount = reader.ReadInt32(), indexCount = reader.ReadInt32();
					if (name.Length > 1024 || material < 0 || material >= Materials.Length
						|| vertexCount < 3 || vertexCount > 200000 || indexCount < 3 || indexCount > 600000
						|| indexCount % 3 != 0) throw new InvalidDataException("Invalid Mysterious Barrels mesh dimensions.");
					var vertices = new Vector3[vertexCount];
					var normals = new Vector3[vertexCount];
					var uvs = new Vector2[vertexCount];
					for (int v = 0; v < vertexCount; v++)
					{
						vertices[v] = new Vector3(Read(), Read(), Read());
						normals[v] = new Vector3(Read(), Read(), Read());
						uvs[v] = new Vector2(Read(), Read());
					}
					var triangles = new int[indexCount];
					for (int t = 0; t < indexCount; t++)
					{
						int index = reader.ReadInt32();
						if (index < 0 || index >= vertexCount) throw new InvalidDataException("Invalid Mysterious Barrels triangle.");
						triangles[t] = index;
					}
					var mesh = Own(new Mesh {
						name = "Mysterious Barrels / " + name,
						indexFormat = vertexCount > ushort.MaxValue ? IndexFormat.UInt32 : IndexFormat.UInt16,
						hideFlags = HideFlags.HideAndDontSave
					});
					mesh.vertices = vertices; mesh.normals = normals; mesh.uv = uvs; mesh.triangles = triangles;
					mesh.RecalculateBounds();
					Meshes[i] = mesh; MeshMaterials[i] = material;
				}
				// Leftover bytes mean the file disagrees with the definition, so the load fails.
				if (stream.Position != stream.Length) throw new InvalidDataException("Trailing Mysterious Barrels geometry.");
			}
			// Sized 181 × 7 = 1267 poses; each record is 11 floats: position, rotation as x y z w,
			// scale, then visibility.
			Poses = new Pose[d.frameCount * d.nodes.Length];
			using (var stream = new MemoryStream(motion))
			using (var reader = new BinaryReader(stream))
			{
				float V() { float x = reader.ReadSingle(); if (!Finite(x) || Math.Abs(x) > 100f)
					throw new InvalidDataException("Invalid Mysterious Barrels motion value."); return x; }
				// The fps and loop length in the file are compared exactly against the
				// definition's values.
				if (reader.ReadUInt32() != 0x31414D47u || reader.ReadInt32() != 1
					|| reader.ReadInt32() != d.frameCount || reader.ReadInt32() != d.nodes.Length
					|| reader.ReadSingle() != d.fps || reader.ReadSingle() != d.loopSeconds)
					throw new InvalidDataException("Invalid Mysterious Barrels motion header.");
				for (int i = 0; i < Poses.Length; i++)
					Poses[i] = new Pose {
						Position = new Vector3(V(), V(), V()), Rotation = new Quaternion(V(), V(), V(), V()),
						Scale = new Vector3(V(), V(), V()), Visible = V()
					};
				if (stream.Position != stream.Length) throw new InvalidDataException("Trailing Mysterious Barrels motion.");
			}
			// 43 break frames matches 1.4 s at 30 fps plus one, and 39 break nodes equals 3
			// barrels of 13 fragments each.
			if (d.fragments == null || d.fragments.Length != 13 || d.fragmentsPerBarrel != 13
				|| d.breakFrameCount != 43 || d.breakNodes != 39 || d.breakFps != 30f
				|| Math.Abs(d.breakSeconds - 1.4f) > 0.00001f)
				throw new InvalidDataException("Invalid Mysterious Barrels break definition.");
			foreach (var piece in d.fragments)
				if (piece.mesh < 0 || piece.mesh >= Meshes.Length)
					throw new InvalidDataException("Invalid barrel fragment.");
			var breakBytes = Checked(d.breakMotion, d.breakMotionSHA256);
			// 43 × 39 = 1677 poses, in the same 11-float record layout as the loop.
			BreakPoses = new Pose[d.breakFrameCount * d.breakNodes];
			using (var stream = new MemoryStream(breakBytes))
			using (var reader = new BinaryReader(stream))
			{
				float V() { float x = reader.ReadSingle(); if (!Finite(x) || Math.Abs(x) > 100f)
					throw new InvalidDataException("Invalid barrel break pose."); return x; }
				if (reader.ReadUInt32() != 0x31414D47u || reader.ReadInt32() != 1
					|| reader.ReadInt32() != d.breakFrameCount || reader.ReadInt32() != d.breakNodes
					|| reader.ReadSingle() != d.breakFps || reader.ReadSingle() != d.breakSeconds)
					throw new InvalidDataException("Invalid barrel break header.");
				for (int i = 0; i < BreakPoses.Length; i++)
					BreakPoses[i] = new Pose { Position = new Vector3(V(), V(), V()), Rotation = new Quaternion(V(), V(), V(), V()),
						Scale = new Vector3(V(), V(), V()), Visible = V() };
				if (stream.Position != stream.Length) throw new InvalidDataException("Trailing barrel break motion.");
			}
			// Mesh instances are checked here because Model and MeasureBodies index Nodes and
			// Meshes with them without checking again.
			foreach (var part in d.meshInstances)
				if (part.node < 0 || part.node >= d.nodes.Length || part.mesh < 0 || part.mesh >= Meshes.Length)
					throw new InvalidDataException("Invalid Mysterious Barrels mesh instance.");
			var icon = Own(new Texture2D(2, 2, TextureFormat.RGBA32, false) { name = "Mysterious Barrels card", hideFlags = HideFlags.HideAndDontSave });
			if (!ImageConversion.LoadImage(icon, File.ReadAllBytes(Path.Combine(DirectoryPath, "MysteriousBarrels.png")), true))
				throw new InvalidDataException("Invalid Mysterious Barrels card icon.");
			// The sprite covers the whole loaded image and has a centred pivot.
			Icon = Own(Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f)));
			var lo = Vector(d.boundsMin); var hi = Vector(d.boundsMax);
			var corners = new Vector3[8];
			// Corner x uses bit 0 for x, bit 1 for y and bit 2 for z, so corner 0 is boundsMin,
			// corner 7 is boundsMax and corner 5 is (max.x, min.y, max.z).
			for (int x = 0; x < 8; x++) corners[x] = new Vector3((x & 1)==0?lo.x:hi.x,(x & 2)==0?lo.y:hi.y,(x & 4)==0?lo.z:hi.z);
			PlacementMesh = Own(new Mesh { name = "Mysterious Barrels placement bounds" });
			PlacementMesh.vertices = corners;
			// Twelve triangles, two per box face, built over those eight corners.
			PlacementMesh.triangles = new[] { 0,2,3,0,3,1, 4,5,7,4,7,6, 0,1,5,0,5,4, 2,6,7,2,7,3, 0,4,6,0,6,2, 1,3,7,1,7,5 };
			PlacementMesh.RecalculateBounds();
			// Must run after Meshes and Poses are filled, because it reads both.
			CollisionBodies = MeasureBodies(d);
			Data = d;
			// Revision is the hash of the definition text, so any edit to the JSON changes it.
			Revision = ArenaPreviewDisk.Hash(Encoding.UTF8.GetBytes(json));
		} catch { Release(); throw; }
	}

	/// <summary>
	/// Measures one box for each of three bodies by sweeping every visible frame of the loop. Nodes
	/// 1 to 6 feed body (node − 1) % 3, so nodes 1 and 4 both go to body 0 and node 6 goes to body
	/// 2; all other nodes are skipped.
	/// </summary>
	private static Bounds[] MeasureBodies(Definition data)
	{
		var bodies = new Bounds[3];
		var seen = new bool[3];
		foreach (var part in data.meshInstances)
		{
			if (part.node < 1 || part.node > 6) continue;
			int body = (part.node - 1) % 3;
			var source = Meshes[part.mesh].bounds;
			for (int frame = 0; frame < data.frameCount; frame++)
			{
				var pose = Poses[frame * data.nodes.Length + part.node];
				if (pose.Visible <= 0f) continue;
				for (int i = 0; i < 8; i++)
				{
					var local = new Vector3((i & 1) == 0 ? source.min.x : source.max.x,
						(i & 2) == 0 ? source.min.y : source.max.y,
						(i & 4) == 0 ? source.min.z : source.max.z);
					// Each corner of the mesh's own bounds is scaled, then rotated, then offset by
					// the node pose, before it is added to the box.
					local = pose.Position + pose.Rotation * Vector3.Scale(local, pose.Scale);
					// The first point seeds the box with zero size, because encapsulating into a
					// default Bounds would always include the origin.
					if (!seen[body]) { bodies[body] = new Bounds(local, Vector3.zero); seen[body] = true; }
					else bodies[body].Encapsulate(local);
				}
			}
		}
		// If a body never appears, or its box diagonal is under 0.1 (squared size under 0.01), the
		// whole load fails.
		for (int i = 0; i < 3; i++)
			if (!seen[i] || bodies[i].size.sqrMagnitude < 0.01f)
				throw new InvalidDataException("Mysterious Barrels collision body is missing.");
		return bodies;
	}

	/// <summary>
	/// Builds one instance under parent: an empty child for each definition node, then one
	/// shadow-casting renderer per mesh instance placed under its node, all sharing the loaded
	/// meshes and materials. The result is posed at heroSeconds through the visual component.
	/// </summary>
	internal static GameObject Model(Transform parent)
	{
		Ensure();
		var root = new GameObject("Mysterious Barrels production");
		root.transform.SetParent(parent, false);
		var visual = root.AddComponent<ArenaMysteriousBarrelsVisual>();
		visual.Nodes = new Transform[Data.nodes.Length];
		for (int i = 0; i < visual.Nodes.Length; i++)
		{
			var node = new GameObject(Data.nodes[i]);
			node.transform.SetParent(root.transform, false);
			visual.Nodes[i] = node.transform;
		}
		foreach (var part in Data.meshInstances)
		{
			var child = new GameObject(Meshes[part.mesh].name);
			child.transform.SetParent(visual.Nodes[part.node], false);
			child.AddComponent<MeshFilter>().sharedMesh = Meshes[part.mesh];
			var renderer = child.AddComponent<MeshRenderer>();
			renderer.sharedMaterial = Materials[MeshMaterials[part.mesh]];
			renderer.shadowCastingMode = ShadowCastingMode.On;
			renderer.receiveShadows = true;
		}
		visual.Apply(Data.heroSeconds);
		return root;
	}

	/// <summary>
	/// Destroys every tracked asset and clears all static tables so that Ensure will reload them;
	/// it also rolls back a failed Ensure.
	/// </summary>
	internal static void Release()
	{
		foreach (var asset in owned) if (asset) UnityEngine.Object.Destroy(asset);
		owned.Clear();
		Data = null; Meshes = null; Materials = null; MeshMaterials = null; Poses = null;
		BreakPoses = null; Icon = null; PlacementMesh = null; Revision = null; CollisionBodies = null;
	}
}
