/*
 * Loads and caches the orbital cannon's visuals from a runtime JSON file in the
 * ArenaWhirlpoolAssets folder. Ensure checks the definition, loads each PNG only when its hash
 * matches the listed one, builds one material per Layer, and creates an icon sprite and a flat
 * quad mesh. Data is assigned last, so Data being non-null means loading finished. Every created
 * object goes through Own so that Release can destroy it, either on failure or on request. Preview
 * and StaticModel call Ensure and reuse the cached mesh and materials.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Newtonsoft.Json;
using UnityEngine;

static class ArenaOrbitalAssets
{
    internal static Definition Data;
    internal static Material[] Materials;
    internal static Sprite Icon;
    internal static Mesh MarkMesh;
    internal static string Revision;
    /// <summary>
    /// Records the object for destruction in Release and returns it, so creation and registration
    /// fit in one expression.
    /// </summary>
    private static T Own<T>(T value) where T : UnityEngine.Object
    {
        owned.Add(value);
        return value;
    }

    /// <summary>
    /// Each value indexes TextureOf, QueueOf and Materials. The aliases share numbers with the main
    /// names, so for example Disc and Mark both resolve to material 4.
    /// </summary>
    internal enum Layer
    {
        Scorch, Cracks, Contact, Shock, Mark, Ring, Sweep, Smoke, Beams, Glow,
        Splash,
        Disc = Mark, Rotor = Ring, Pillar = Beams, Ground = Contact, Flash = Shock, Ripple = Splash, Dust = Smoke, BoatDim = Scorch, BoatShadow = Cracks
    }

    /// <summary>
    /// There is one file per Layer value. Contact and Glow share OrbitalSoft.png, which the cache
    /// in Ensure loads only once.
    /// </summary>
    internal static readonly string[] TextureOf =
    {
        "OrbitalScorch.png", "OrbitalCracks.png", "OrbitalSoft.png",
        "OrbitalShock.png", "OrbitalMark.png", "OrbitalRing.png",
        "OrbitalSweep.png", "OrbitalSmoke.png", "OrbitalBeams.png",
        "OrbitalSoft.png", "OrbitalSplash.png"
    };
    /// <summary>
    /// Holds the render queue for each Layer index, passed to ArenaSpellRendering.Create.
    /// </summary>
    private static readonly int[] QueueOf =
    {
        4996, 4997, 4997, 4997, 4998, 4998, 4998, 4999, 5000, 5000, 4998
    };
    private static readonly List<UnityEngine.Object> owned = new List<UnityEngine.Object>();

    internal static string Folder { get { return ArenaWhirlpoolAssets.DirectoryPath; } }

    internal static void Ensure()
    {
        // A repeat call returns at once. After Release, Data is null, so the next call loads
        // everything again.
        if (Data != null) return;
        try
        {
            string json = File.ReadAllText(Path.Combine(Folder, "OrbitalCannon.runtime.json"));
            var data = JsonConvert.DeserializeObject<Definition>(json);
            // Writing !(x > 0) also rejects NaN radius and height.
            if (data == null || data.schema != 1 || data.textures == null
                || !(data.authorRadius > 0) || !(data.skyHeight > 0))
                throw new InvalidDataException("Invalid Orbital Cannon metadata.");
            var textures = new Dictionary<string, Texture2D>();
            Texture2D Texture(string name)
            {
                Texture2D existing; if (textures.TryGetValue(name, out existing)) return existing;
                byte[] bytes = File.ReadAllBytes(Path.Combine(Folder, name));
                // The file is rejected if it has no listed hash or if the hash differs, compared
                // without regard to case.
                string hash; if (!data.textures.TryGetValue(name, out hash) || !string.Equals(ArenaPreviewDisk.Hash(bytes), hash, StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Orbital Cannon PNG hash mismatch: " + name);
                // The texture starts as a 2x2 placeholder that LoadImage resizes. Its second
                // argument makes the loaded image non-readable from script.
                var t = Own(new Texture2D(2, 2, TextureFormat.RGBA32, true, false)
                { name = name, hideFlags = HideFlags.HideAndDontSave });
                if (!t.LoadImage(bytes, true)) throw new InvalidDataException("Invalid Orbital Cannon texture: " + name);
                // Only the beam texture repeats; every other layer clamps at its edges.
                t.wrapMode = name == "OrbitalBeams.png" ? TextureWrapMode.Repeat : TextureWrapMode.Clamp;
                textures.Add(name, t); return t;
            }
            Shader shader = Shader.Find("UI/Default");
            if (!shader) throw new InvalidOperationException("Native transparent spell shader unavailable.");
            Materials = new Material[TextureOf.Length];
            for (int i = 0; i < Materials.Length; i++)
            {
                var source = new Material(shader)
                { name = "Orbital Cannon " + (Layer)i, mainTexture = Texture(TextureOf[i]), color = Color.white,
                  hideFlags = HideFlags.HideAndDontSave };
                var material = Own(source);
                // Both the source material and the one built from it are registered for release.
                Materials[i] = Own(ArenaSpellRendering.Create(material, QueueOf[i]));
                // Indexes 8 and 9 are Beams and Glow, which set their stencil test to Always.
                if (i == 8 || i == 9)
                    Materials[i].SetInt("_StencilComp",
                        (int)UnityEngine.Rendering.CompareFunction.Always);
            }
            // The icon PNG also needs an entry in the definition's texture hashes.
            Texture2D icon = Texture("OrbitalCannon.png");
            Icon = Own(Sprite.Create(icon, new Rect(0, 0, icon.width, icon.height), new Vector2(.5f, .5f)));
            var mesh = new Mesh { name = "Orbital Cannon mark", hideFlags = HideFlags.HideAndDontSave };
            // The quad spans -1..1 in X and Z and sits 0.02 above ground, so scaling it by r gives
            // a mark of radius r.
            mesh.vertices = new[] { new Vector3(-1, .02f, -1), new Vector3(-1, .02f, 1), new Vector3(1, .02f, 1), new Vector3(1, .02f, -1) };
            mesh.uv = new[] { new Vector2(0, 0), new Vector2(0, 1), new Vector2(1, 1), new Vector2(1, 0) };
            mesh.triangles = new[] { 0, 1, 2, 0, 2, 3 }; MarkMesh = Own(mesh);
            // Revision changes whenever the JSON text or the fixed suffix changes.
            Revision = ArenaPreviewDisk.Hash(Encoding.UTF8.GetBytes(json + "spell-visible-native-colors-6"));
            Data = data;
        }
        catch { Release(); throw; }
    }

    internal static ArenaPlacementModel Preview(Landfall.TABS.UnitBlueprint bp)
    {
        Ensure();
        var model = new ArenaPlacementModel();
        model.Members.Add(new ArenaPreviewFormation.Member { Blueprint = bp, Position = Vector3.zero, Facing = Quaternion.identity });
        model.UnitPositions.Add(Vector3.zero);
        float radius = ArenaCardStats.Radius(bp);
        // The mesh is shared, so the part does not own it. The material is a fresh copy that is
        // not registered with Own.
        model.Parts.Add(new ArenaPlacementModel.Part { Mesh = MarkMesh, OwnsMesh = false, Member = 0,
            Name = "Orbital Cannon mark", Matrix = Matrix4x4.Scale(new Vector3(radius, 1, radius)),
                Materials = new[] { new Material(Materials[4]) { hideFlags = HideFlags.HideAndDontSave } } });
        model.Ready = true;
        return model;
    }

    internal static GameObject StaticModel(Transform parent)
    {
        Ensure();
        var go = new GameObject("Orbital Cannon editable mark");
        go.transform.SetParent(parent, false);
        go.AddComponent<MeshFilter>().sharedMesh = MarkMesh;
        var renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = Materials[(int)Layer.Mark];
        renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        renderer.receiveShadows = false;
        go.transform.localScale = new Vector3(3, 1, 3);
        return go;
    }

    internal static void Release()
    {
        // Objects that were already destroyed are skipped.
        foreach (var obj in owned) if (obj) UnityEngine.Object.Destroy(obj);
        owned.Clear(); Data = null; Materials = null; Icon = null; MarkMesh = null; Revision = null;
        ArenaOrbitalFire.Release();
    }

    internal sealed class Definition
    {
        public int schema; public float authorRadius; public float skyHeight;
        public Dictionary<string, string> textures, sounds;
    }
}
