// Stand-in for Dummiesman's runtime OBJ importer (OBJLoader): reads OBJ/MTL files into GameObjects.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Dummiesman
{
    /// <summary>
    /// One child GameObject (MeshFilter + MeshRenderer) per OBJ object/group, one submesh and material per
    /// "usemtl" name; materials come from the "mtllib" file (Kd, d, map_Kd). X is mirrored into Unity's
    /// left-handed space and the winding reversed, as the original importer does.
    /// </summary>
    public class OBJLoader
    {
        private sealed class Builder
        {
            public string Name;
            public readonly Dictionary<string, List<int>> Submeshes = new Dictionary<string, List<int>>();
            public readonly List<string> MaterialOrder = new List<string>();
            public readonly List<Vector3> Vertices = new List<Vector3>();
            public readonly List<Vector3> Normals = new List<Vector3>();
            public readonly List<Vector2> Uvs = new List<Vector2>();
            public readonly Dictionary<(int, int, int), int> Remap = new Dictionary<(int, int, int), int>();
        }

        private readonly Dictionary<string, Material> materials = new Dictionary<string, Material>();

        public GameObject Load(string path)
        {
            string directory = Path.GetDirectoryName(path) ?? "";
            using var reader = new StreamReader(path);
            return Load(reader, Path.GetFileNameWithoutExtension(path), directory);
        }

        public GameObject Load(Stream input) => Load(new StreamReader(input), "WavefrontObject", "");

        private GameObject Load(TextReader reader, string name, string directory)
        {
            var positions = new List<Vector3>();
            var normals = new List<Vector3>();
            var uvs = new List<Vector2>();
            var builders = new List<Builder>();
            Builder current = null;
            string material = "default";
            string line;
            while ((line = reader.ReadLine()) != null)
            {
                string[] parts = line.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith("#")) continue;
                switch (parts[0])
                {
                    case "v": positions.Add(new Vector3(-F(parts, 1), F(parts, 2), F(parts, 3))); break;
                    case "vn": normals.Add(new Vector3(-F(parts, 1), F(parts, 2), F(parts, 3))); break;
                    case "vt": uvs.Add(new Vector2(F(parts, 1), F(parts, 2))); break;
                    case "mtllib": LoadMaterials(Path.Combine(directory, string.Join(" ", parts.Skip(1))), directory); break;
                    case "usemtl": material = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "default"; break;
                    case "o":
                    case "g":
                        current = new Builder { Name = parts.Length > 1 ? string.Join(" ", parts.Skip(1)) : "default" };
                        builders.Add(current);
                        break;
                    case "f":
                        if (current == null) { current = new Builder { Name = "default" }; builders.Add(current); }
                        if (!current.Submeshes.TryGetValue(material, out List<int> indices))
                        {
                            current.Submeshes[material] = indices = new List<int>();
                            current.MaterialOrder.Add(material);
                        }
                        var face = new List<int>();
                        for (int i = 1; i < parts.Length; i++) face.Add(Vertex(current, parts[i], positions, normals, uvs));
                        for (int i = 1; i + 1 < face.Count; i++) { indices.Add(face[0]); indices.Add(face[i + 1]); indices.Add(face[i]); }
                        break;
                }
            }

            var root = new GameObject(name);
            foreach (Builder builder in builders.Where(b => b.Vertices.Count > 0))
            {
                var child = new GameObject(builder.Name);
                child.transform.SetParent(root.transform, false);
                var mesh = new Mesh { name = builder.Name };
                if (builder.Vertices.Count > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
                mesh.SetVertices(builder.Vertices);
                if (builder.Uvs.Count == builder.Vertices.Count) mesh.uv = builder.Uvs.ToArray();
                mesh.subMeshCount = builder.MaterialOrder.Count;
                for (int i = 0; i < builder.MaterialOrder.Count; i++) mesh.SetTriangles(builder.Submeshes[builder.MaterialOrder[i]].ToArray(), i);
                if (builder.Normals.Count == builder.Vertices.Count && normals.Count > 0) mesh.SetNormals(builder.Normals);
                else mesh.RecalculateNormals();
                mesh.RecalculateBounds();
                child.AddComponent<MeshFilter>().sharedMesh = mesh;
                child.AddComponent<MeshRenderer>().sharedMaterials = builder.MaterialOrder.Select(GetMaterial).ToArray();
            }
            return root;
        }

        private static int Vertex(Builder builder, string token, List<Vector3> positions, List<Vector3> normals, List<Vector2> uvs)
        {
            string[] ids = token.Split('/');
            int v = Index(ids, 0, positions.Count), t = Index(ids, 1, uvs.Count), n = Index(ids, 2, normals.Count);
            if (builder.Remap.TryGetValue((v, t, n), out int index)) return index;
            index = builder.Vertices.Count;
            builder.Remap[(v, t, n)] = index;
            builder.Vertices.Add(v >= 0 && v < positions.Count ? positions[v] : Vector3.zero);
            builder.Uvs.Add(t >= 0 && t < uvs.Count ? uvs[t] : Vector2.zero);
            builder.Normals.Add(n >= 0 && n < normals.Count ? normals[n] : Vector3.zero);
            return index;
        }

        private static int Index(string[] ids, int slot, int count)
        {
            if (slot >= ids.Length || ids[slot].Length == 0) return -1;
            int value = int.Parse(ids[slot], CultureInfo.InvariantCulture);
            return value < 0 ? count + value : value - 1;
        }

        private static float F(string[] parts, int index) =>
            index < parts.Length ? float.Parse(parts[index], NumberStyles.Float, CultureInfo.InvariantCulture) : 0f;

        private Material GetMaterial(string name)
        {
            if (!materials.TryGetValue(name, out Material material))
                materials[name] = material = new Material(Shader.Find("Standard")) { name = name };
            return material;
        }

        private void LoadMaterials(string path, string directory)
        {
            if (!File.Exists(path)) return;
            Material current = null;
            foreach (string raw in File.ReadAllLines(path))
            {
                string[] parts = raw.Trim().Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts[0].StartsWith("#")) continue;
                // Only newmtl, Kd, d and map_Kd are read in this stub; Dummiesman's importer also
                // reads specular, emission, bump and other properties.
                switch (parts[0])
                {
                    case "newmtl":
                        string name = string.Join(" ", parts.Skip(1));
                        materials[name] = current = new Material(Shader.Find("Standard")) { name = name };
                        break;
                    case "Kd" when current != null:
                        Color kd = new Color(F(parts, 1), F(parts, 2), F(parts, 3), current.color.a);
                        current.color = kd;
                        break;
                    // Only the colour's alpha changes and the material stays opaque, where
                    // Dummiesman's importer also switches the Standard shader to a transparent
                    // mode when d is below 1.
                    case "d" when current != null:
                        Color c = current.color;
                        current.color = new Color(c.r, c.g, c.b, F(parts, 1));
                        break;
                    case "map_Kd" when current != null:
                        string file = Path.Combine(directory, parts[parts.Length - 1]);
                        if (!File.Exists(file)) break;
                        var texture = new Texture2D(2, 2) { name = Path.GetFileNameWithoutExtension(file) };
                        // Only formats that LoadImage decodes are taken, where Dummiesman's
                        // importer also decodes TGA, DDS and BMP itself.
                        if (ImageConversion.LoadImage(texture, File.ReadAllBytes(file))) current.mainTexture = texture;
                        break;
                }
            }
        }
    }
}
