// Stand-in for UnityEngine's rendering assets and components (Shader, Material, Mesh, Renderer family, Graphics): they keep state and draw nothing.
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }
    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }
    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }
    public enum BlendMode { Zero, One, DstColor, SrcColor, OneMinusDstColor, SrcAlpha, OneMinusSrcColor, DstAlpha, OneMinusDstAlpha, SrcAlphaSaturate, OneMinusSrcAlpha }
    public enum CompareFunction { Disabled, Never, Less, Equal, LessEqual, Greater, NotEqual, GreaterEqual, Always }
    public enum CullMode { Off, Front, Back }
    public enum StencilOp { Keep, Zero, Replace, IncrementSaturate, DecrementSaturate, Invert, IncrementWrap, DecrementWrap }
    [Flags] public enum ColorWriteMask { Alpha = 1, Blue = 2, Green = 4, Red = 8, All = 15 }
    public enum RenderQueue { Background = 1000, Geometry = 2000, AlphaTest = 2450, GeometryLast = 2500, Transparent = 3000, Overlay = 4000 }
    public enum IndexFormat { UInt16, UInt32 }
    public enum AmbientMode { Skybox = 0, Trilight = 1, Flat = 3, Custom = 4 }
    public enum CameraEvent { BeforeDepthTexture, AfterDepthTexture, BeforeDepthNormalsTexture, AfterDepthNormalsTexture, BeforeGBuffer, AfterGBuffer, BeforeLighting, AfterLighting, BeforeFinalPass, AfterFinalPass, BeforeForwardOpaque, AfterForwardOpaque, BeforeImageEffectsOpaque, AfterImageEffectsOpaque, BeforeSkybox, AfterSkybox, BeforeForwardAlpha, AfterForwardAlpha, BeforeImageEffects, AfterImageEffects, AfterEverything }
    public enum BuiltinRenderTextureType { None = 0, CurrentActive = 1, CameraTarget = 2 }

    public struct RenderTargetIdentifier
    {
        internal BuiltinRenderTextureType type; internal Texture texture;
        public RenderTargetIdentifier(BuiltinRenderTextureType type) { this.type = type; texture = null; }
        public RenderTargetIdentifier(Texture tex) { type = BuiltinRenderTextureType.None; texture = tex; }
        public static implicit operator RenderTargetIdentifier(BuiltinRenderTextureType type) => new RenderTargetIdentifier(type);
        public static implicit operator RenderTargetIdentifier(Texture tex) => new RenderTargetIdentifier(tex);
    }

    /// <summary>A recorded list of draw commands; kept, never executed (nothing is drawn).</summary>
    public class CommandBuffer : IDisposable
    {
        /// <summary>
        /// Only the names of recorded calls are kept, never their arguments, and nothing ever runs
        /// them. Unity executes a buffer when it is attached to a camera or run through Graphics.
        /// </summary>
        internal readonly List<string> commands = new();
        public string name { get; set; }
        /// <summary>
        /// Counts recorded commands rather than bytes, unlike Unity, which gives the buffer's size
        /// in bytes.
        /// </summary>
        public int sizeInBytes => commands.Count;
        public void Clear() => commands.Clear();
        public void Release() => commands.Clear();
        public void Dispose() => Release();
        public void SetRenderTarget(RenderTargetIdentifier rt) => commands.Add("SetRenderTarget");
        public void ClearRenderTarget(bool clearDepth, bool clearColor, Color backgroundColor) => commands.Add("ClearRenderTarget");
        public void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int submeshIndex = 0, int shaderPass = -1, MaterialPropertyBlock properties = null) => commands.Add("DrawMesh");
        public void DrawRenderer(Renderer renderer, Material material, int submeshIndex = 0, int shaderPass = -1) => commands.Add("DrawRenderer");
        public void Blit(RenderTargetIdentifier source, RenderTargetIdentifier dest) => commands.Add("Blit");
        public void SetViewport(Rect pixelRect) => commands.Add("SetViewport");
        public void SetViewProjectionMatrices(Matrix4x4 view, Matrix4x4 proj) => commands.Add("SetViewProjectionMatrices");
    }
}

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }
    public enum ColorSpace { Uninitialized = -1, Gamma = 0, Linear = 1 }
    public enum FogMode { Linear = 1, Exponential, ExponentialSquared }
    public enum LineTextureMode { Stretch, Tile, DistributePerSegment, RepeatPerSegment }
    public enum LineAlignment { View, TransformZ }
    public enum SkinQuality { Auto = 0, Bone1 = 1, Bone2 = 2, Bone4 = 4 }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> byName = new();
        private static readonly Dictionary<string, int> ids = new();
        internal static readonly List<string> idNames = new();
        internal static readonly Dictionary<int, object> globals = new();
        internal readonly HashSet<int> properties = new();

        private Shader(string name, params string[] props)
        {
            this.name = name;
            foreach (string p in props) properties.Add(PropertyToID(p));
        }
        /// <summary>The built-in and game shaders by name, each with the properties it declares.</summary>
        public static Shader Find(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (byName.TryGetValue(name, out Shader shader)) return shader;
            string[] props = name switch
            {
                "Standard" or "Standard (Specular setup)" => new[] { "_Color", "_MainTex", "_Cutoff", "_Glossiness", "_GlossMapScale", "_Metallic", "_MetallicGlossMap", "_BumpScale", "_BumpMap", "_EmissionColor", "_EmissionMap", "_Mode", "_SrcBlend", "_DstBlend", "_ZWrite" },
                "UI/Default" => new[] { "_MainTex", "_Color", "_StencilComp", "_Stencil", "_StencilOp", "_StencilWriteMask", "_StencilReadMask", "_ColorMask", "_UseUIAlphaClip" },
                "Unlit/Color" => new[] { "_Color" },
                "Hidden/Internal-Colored" => new[] { "_Color", "_SrcBlend", "_DstBlend", "_ZWrite", "_ZTest", "_Cull", "_ZBias" },
                _ when name.Contains("Particles") => new[] { "_TintColor", "_MainTex", "_InvFade" },
                _ => new[] { "_Color", "_MainTex" },
            };
            // Any name not listed is still made into a cached shader with _Color and _MainTex, so
            // Find never returns null for a non-empty name. Unity returns null when no shader of
            // that name exists.
            return byName[name] = new Shader(name, props);
        }
        public static int PropertyToID(string name)
        {
            if (ids.TryGetValue(name, out int id)) return id;
            idNames.Add(name);
            return ids[name] = idNames.Count - 1;
        }
        /// <summary>
        /// Guessed from substrings of the name. Unity takes the queue from the shader's Queue tag.
        /// </summary>
        public int renderQueue => name.Contains("UI/") || name.Contains("Sprites/") || name.Contains("Transparent") || name.Contains("Particles") ? (int)RenderQueue.Transparent : (int)RenderQueue.Geometry;
        /// <summary>
        /// Always true here. Unity gives false when the shader cannot run on the current hardware.
        /// </summary>
        public bool isSupported => true;
        public static void SetGlobalFloat(string name, float value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalColor(string name, Color value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalVector(string name, Vector4 value) => globals[PropertyToID(name)] = value;
        public static void SetGlobalTexture(string name, Texture value) => globals[PropertyToID(name)] = value;
        public static float GetGlobalFloat(string name) => globals.TryGetValue(PropertyToID(name), out object v) && v is float f ? f : 0f;
    }

    /// <summary>Shader property values by Shader.PropertyToID; immutable so that cloned materials never share edits.</summary>
    internal static class Props
    {
        internal static T Get<T>(this ImmutableDictionary<int, object> values, int id, T fallback) => values.TryGetValue(id, out object v) && v is T t ? t : fallback;
        internal static float Float(this ImmutableDictionary<int, object> values, int id) => values.TryGetValue(id, out object v) && v is float f ? f : 0f;
        internal static Color Color(this ImmutableDictionary<int, object> values, int id, Color fallback) => values.TryGetValue(id, out object v) ? v is Color c ? c : v is Vector4 w ? (Color)w : fallback : fallback;
        internal static Vector4 Vector(this ImmutableDictionary<int, object> values, int id) => values.TryGetValue(id, out object v) ? v is Vector4 w ? w : v is Color c ? (Vector4)c : Vector4.zero : Vector4.zero;
    }

    public class Material : Object
    {
        private Shader shaderField;
        internal ImmutableDictionary<int, object> values = ImmutableDictionary<int, object>.Empty;
        private ImmutableHashSet<string> keywords = ImmutableHashSet<string>.Empty;
        private int queue = -1;
        internal Renderer instanceOwner;

        private Material() { }
        public Material(Shader shader) { shaderField = shader; name = ""; Assets.Loaded.Add(this); }
        public Material(Material source)
        {
            name = source.name;
            CopyFrom(source);
            Assets.Loaded.Add(this);
        }
        private void CopyFrom(Material source)
        {
            shaderField = source.shaderField;
            queue = source.queue;
            values = source.values;
            keywords = source.keywords;
            enableInstancing = source.enableInstancing;
        }
        internal override void DestroyNow() { base.DestroyNow(); Assets.Loaded.Remove(this); }
        public void CopyPropertiesFromMaterial(Material mat) { Shader keep = shaderField; CopyFrom(mat); shaderField = keep; }

        public Shader shader { get => shaderField; set => shaderField = value; }
        public int renderQueue { get => queue >= 0 ? queue : shaderField?.renderQueue ?? 2000; set => queue = value; }
        public bool enableInstancing { get; set; }
        public string[] shaderKeywords { get => keywords.ToArray(); set => keywords = ImmutableHashSet.CreateRange(value ?? new string[0]); }
        public MaterialGlobalIlluminationFlags globalIlluminationFlags { get; set; }
        /// <summary>
        /// Fixed at 1. Unity counts the passes of the shader's active subshader.
        /// </summary>
        public int passCount => 1;
        /// <summary>Texture slots: those the shader declares (named _MainTex or ending in Map/Tex) and those set on this material.</summary>
        public string[] GetTexturePropertyNames() => (shaderField?.properties ?? Enumerable.Empty<int>()).Select(i => Shader.idNames[i]).Where(n => n.EndsWith("Tex") || n.EndsWith("Map"))
            .Concat(values.Where(p => p.Value is Texture).Select(p => Shader.idNames[p.Key])).Distinct().ToArray();

        public bool HasProperty(string name) => HasProperty(Shader.PropertyToID(name));
        public bool HasProperty(int nameID) => shaderField != null && shaderField.properties.Contains(nameID) || values.ContainsKey(nameID);
        public void EnableKeyword(string keyword) => keywords = keywords.Add(keyword);
        public void DisableKeyword(string keyword) => keywords = keywords.Remove(keyword);
        public bool IsKeywordEnabled(string keyword) => keywords.Contains(keyword);
        public void SetOverrideTag(string tag, string val) => Set(Shader.PropertyToID("tag:" + tag), val);
        /// <summary>
        /// Reads only tags set through SetOverrideTag and ignores searchFallbacks. A shader's own
        /// tags, such as RenderType, therefore give defaultValue here, unlike Unity.
        /// </summary>
        public string GetTag(string tag, bool searchFallbacks, string defaultValue = "") => values.Get(Shader.PropertyToID("tag:" + tag), defaultValue);
        /// <summary>
        /// Always true and binds nothing. Unity sets up the pass for immediate drawing and can
        /// return false when the pass should not be rendered.
        /// </summary>
        public bool SetPass(int pass) => true;
        private void Set(int id, object value) => values = values.SetItem(id, value);

        public Color color { get => GetColor("_Color"); set => SetColor("_Color", value); }
        public Texture mainTexture { get => GetTexture("_MainTex"); set => SetTexture("_MainTex", value); }
        public Vector2 mainTextureScale { get => GetTextureScale("_MainTex"); set => SetTextureScale("_MainTex", value); }
        public Vector2 mainTextureOffset { get => GetTextureOffset("_MainTex"); set => SetTextureOffset("_MainTex", value); }

        public void SetFloat(string name, float value) => Set(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => Set(nameID, value);
        public float GetFloat(string name) => values.Float(Shader.PropertyToID(name));
        public float GetFloat(int nameID) => values.Float(nameID);
        public void SetInt(string name, int value) => SetFloat(name, value);
        public void SetInt(int nameID, int value) => SetFloat(nameID, value);
        public int GetInt(string name) => (int)GetFloat(name);
        public void SetColor(string name, Color value) => Set(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => Set(nameID, value);
        public Color GetColor(string name) => GetColor(Shader.PropertyToID(name));
        public Color GetColor(int nameID) => values.Color(nameID, HasProperty(nameID) ? Color.white : new Color(0, 0, 0, 0));
        public void SetVector(string name, Vector4 value) => Set(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => Set(nameID, value);
        public Vector4 GetVector(string name) => values.Vector(Shader.PropertyToID(name));
        public void SetTexture(string name, Texture value) => Set(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => Set(nameID, value);
        public Texture GetTexture(string name) => GetTexture(Shader.PropertyToID(name));
        public Texture GetTexture(int nameID) => values.Get<Texture>(nameID, null);
        public void SetTextureScale(string name, Vector2 value) => Set(Shader.PropertyToID(name + "_ST.scale"), value);
        public Vector2 GetTextureScale(string name) => values.Get(Shader.PropertyToID(name + "_ST.scale"), Vector2.one);
        public void SetTextureOffset(string name, Vector2 value) => Set(Shader.PropertyToID(name + "_ST.offset"), value);
        public Vector2 GetTextureOffset(string name) => values.Get(Shader.PropertyToID(name + "_ST.offset"), Vector2.zero);
    }

    [Flags] public enum MaterialGlobalIlluminationFlags { None = 0, RealtimeEmissive = 1, BakedEmissive = 2, EmissiveIsBlack = 4, AnyEmissive = 3 }

    public sealed class MaterialPropertyBlock
    {
        internal ImmutableDictionary<int, object> values = ImmutableDictionary<int, object>.Empty;
        public bool isEmpty => values.Count == 0;
        public void Clear() => values = values.Clear();
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
        public void SetFloat(int nameID, float value) => values = values.SetItem(nameID, value);
        public float GetFloat(string name) => values.Float(Shader.PropertyToID(name));
        public void SetColor(string name, Color value) => SetColor(Shader.PropertyToID(name), value);
        public void SetColor(int nameID, Color value) => values = values.SetItem(nameID, value);
        public Color GetColor(string name) => values.Color(Shader.PropertyToID(name), new Color(0, 0, 0, 0));
        public void SetVector(string name, Vector4 value) => SetVector(Shader.PropertyToID(name), value);
        public void SetVector(int nameID, Vector4 value) => values = values.SetItem(nameID, value);
        public Vector4 GetVector(string name) => values.Vector(Shader.PropertyToID(name));
        public void SetTexture(string name, Texture value) => SetTexture(Shader.PropertyToID(name), value);
        public void SetTexture(int nameID, Texture value) => values = values.SetItem(nameID, value);
        public Texture GetTexture(string name) => values.Get<Texture>(Shader.PropertyToID(name), null);
    }

    public sealed class Mesh : Object
    {
        private Vector3[] verts = new Vector3[0], norms = new Vector3[0];
        private Vector4[] tangs = new Vector4[0];
        private Color[] cols = new Color[0];
        private readonly Vector4[][] uvs = new Vector4[8][];
        private List<int[]> subMeshes = new() { new int[0] };
        private List<MeshTopology> topologies = new() { MeshTopology.Triangles };
        private Bounds boundsField;
        private BoneWeight[] weights = new BoneWeight[0];
        private Matrix4x4[] bindPoses = new Matrix4x4[0];

        public Mesh() { name = ""; Assets.Loaded.Add(this); }
        internal override void DestroyNow() { base.DestroyNow(); Assets.Loaded.Remove(this); }
        internal Mesh CopyData(Mesh target)
        {
            target.verts = (Vector3[])verts.Clone(); target.norms = (Vector3[])norms.Clone(); target.tangs = (Vector4[])tangs.Clone();
            target.cols = (Color[])cols.Clone();
            for (int i = 0; i < 8; i++) target.uvs[i] = (Vector4[])uvs[i]?.Clone();
            target.subMeshes = subMeshes.Select(s => (int[])s.Clone()).ToList();
            target.topologies = topologies.ToList();
            target.boundsField = boundsField;
            target.weights = (BoneWeight[])weights.Clone(); target.bindPoses = (Matrix4x4[])bindPoses.Clone();
            target.indexFormat = indexFormat;
            return target;
        }

        /// <summary>
        /// Always true, even after UploadMeshData(true). In Unity a mesh stops being readable once
        /// its data is uploaded with markNoLongerReadable, or when it is imported without read
        /// access.
        /// </summary>
        public bool isReadable => true;
        public IndexFormat indexFormat { get; set; }
        public int vertexCount => verts.Length;
        public Bounds bounds { get => boundsField; set => boundsField = value; }
        public Vector3[] vertices { get => (Vector3[])verts.Clone(); set => verts = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector3[] normals { get => (Vector3[])norms.Clone(); set => norms = (Vector3[])(value ?? new Vector3[0]).Clone(); }
        public Vector4[] tangents { get => (Vector4[])tangs.Clone(); set => tangs = (Vector4[])(value ?? new Vector4[0]).Clone(); }
        public Color[] colors { get => (Color[])cols.Clone(); set => cols = (Color[])(value ?? new Color[0]).Clone(); }
        public Color32[] colors32 { get => cols.Select(c => (Color32)c).ToArray(); set => cols = (value ?? new Color32[0]).Select(c => (Color)c).ToArray(); }
        public BoneWeight[] boneWeights { get => (BoneWeight[])weights.Clone(); set => weights = (BoneWeight[])(value ?? new BoneWeight[0]).Clone(); }
        public Matrix4x4[] bindposes { get => (Matrix4x4[])bindPoses.Clone(); set => bindPoses = (Matrix4x4[])(value ?? new Matrix4x4[0]).Clone(); }
        public Vector2[] uv { get => GetUV2(0); set => SetUVs(0, value); }
        public Vector2[] uv2 { get => GetUV2(1); set => SetUVs(1, value); }
        public Vector2[] uv3 { get => GetUV2(2); set => SetUVs(2, value); }
        private Vector2[] GetUV2(int channel) => (uvs[channel] ?? new Vector4[0]).Select(v => new Vector2(v.x, v.y)).ToArray();

        public void SetUVs(int channel, Vector2[] uvs) => this.uvs[channel] = uvs?.Select(v => new Vector4(v.x, v.y, 0, 0)).ToArray();
        public void SetUVs(int channel, List<Vector2> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector3[] uvs) => this.uvs[channel] = uvs?.Select(v => new Vector4(v.x, v.y, v.z, 0)).ToArray();
        public void SetUVs(int channel, List<Vector3> uvs) => SetUVs(channel, uvs?.ToArray());
        public void SetUVs(int channel, Vector4[] uvs) => this.uvs[channel] = (Vector4[])uvs?.Clone();
        public void SetUVs(int channel, List<Vector4> uvs) => SetUVs(channel, uvs?.ToArray());
        public void GetUVs(int channel, List<Vector2> uvs) { uvs.Clear(); uvs.AddRange(GetUV2(channel)); }
        public void GetUVs(int channel, List<Vector4> uvs) { uvs.Clear(); uvs.AddRange(this.uvs[channel] ?? new Vector4[0]); }
        public void SetVertices(List<Vector3> inVertices) => vertices = inVertices.ToArray();
        public void SetVertices(Vector3[] inVertices) => vertices = inVertices;
        public void GetVertices(List<Vector3> vertices) { vertices.Clear(); vertices.AddRange(verts); }
        public void SetNormals(List<Vector3> inNormals) => normals = inNormals.ToArray();
        public void SetNormals(Vector3[] inNormals) => normals = inNormals;
        public void GetNormals(List<Vector3> normals) { normals.Clear(); normals.AddRange(norms); }
        public void SetColors(List<Color> inColors) => colors = inColors.ToArray();
        public void SetColors(Color[] inColors) => colors = inColors;
        public void SetColors(List<Color32> inColors) => colors32 = inColors.ToArray();
        public void SetColors(Color32[] inColors) => colors32 = inColors;
        public void SetTangents(List<Vector4> inTangents) => tangents = inTangents.ToArray();

        public int subMeshCount
        {
            get => subMeshes.Count;
            set
            {
                while (subMeshes.Count < value) { subMeshes.Add(new int[0]); topologies.Add(MeshTopology.Triangles); }
                if (value >= 0 && subMeshes.Count > value) { subMeshes.RemoveRange(value, subMeshes.Count - value); topologies.RemoveRange(value, topologies.Count - value); }
            }
        }
        /// <summary>All submeshes' indices in a row; setting it makes a single submesh, as in Unity.</summary>
        public int[] triangles
        {
            get => subMeshes.SelectMany(s => s).ToArray();
            set { subMeshCount = 1; SetTriangles(value, 0); }
        }
        public int[] GetTriangles(int submesh) => (int[])subMeshes[submesh].Clone();
        public int[] GetIndices(int submesh) => GetTriangles(submesh);
        public void GetTriangles(List<int> triangles, int submesh) { triangles.Clear(); triangles.AddRange(subMeshes[submesh]); }
        public MeshTopology GetTopology(int submesh) => topologies[submesh];
        public uint GetIndexCount(int submesh) => (uint)subMeshes[submesh].Length;
        public void SetTriangles(int[] triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles, MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(int[] triangles, int trianglesStart, int trianglesLength, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles.Skip(trianglesStart).Take(trianglesLength).ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetTriangles(List<int> triangles, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(triangles.ToArray(), MeshTopology.Triangles, submesh, calculateBounds, baseVertex);
        public void SetIndices(int[] indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0)
        {
            // A submesh index past the end grows the submesh list here. Unity reports an error and
            // does not set the indices when the index is outside subMeshCount.
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            subMeshes[submesh] = (indices ?? new int[0]).Select(i => i + baseVertex).ToArray();
            topologies[submesh] = topology;
            if (calculateBounds) RecalculateBounds();
        }
        public void SetIndices(List<int> indices, MeshTopology topology, int submesh, bool calculateBounds = true, int baseVertex = 0) => SetIndices(indices.ToArray(), topology, submesh, calculateBounds, baseVertex);

        public void Clear() => Clear(true);
        public void Clear(bool keepVertexLayout)
        {
            verts = new Vector3[0]; norms = new Vector3[0]; tangs = new Vector4[0]; cols = new Color[0];
            for (int i = 0; i < 8; i++) uvs[i] = null;
            subMeshes = new List<int[]> { new int[0] }; topologies = new List<MeshTopology> { MeshTopology.Triangles };
            weights = new BoneWeight[0];
            boundsField = default;
        }
        public void RecalculateBounds()
        {
            if (verts.Length == 0) { boundsField = default; return; }
            Vector3 lo = verts[0], hi = verts[0];
            foreach (Vector3 v in verts) { lo = Vector3.Min(lo, v); hi = Vector3.Max(hi, v); }
            boundsField = new Bounds((lo + hi) * 0.5f, hi - lo);
        }
        /// <summary>Per-vertex normals from the area-weighted normals of the triangles that share the vertex.</summary>
        public void RecalculateNormals()
        {
            var sum = new Vector3[verts.Length];
            for (int s = 0; s < subMeshes.Count; s++)
            {
                if (topologies[s] != MeshTopology.Triangles) continue;
                int[] t = subMeshes[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    Vector3 n = Vector3.Cross(verts[t[i + 1]] - verts[t[i]], verts[t[i + 2]] - verts[t[i]]);
                    sum[t[i]] += n; sum[t[i + 1]] += n; sum[t[i + 2]] += n;
                }
            }
            norms = sum.Select(n => n.normalized).ToArray();
        }
        public void RecalculateTangents()
        {
            // Built from each normal and a fixed up or right axis, with w always -1, ignoring the
            // UVs. Unity derives tangents from the UV layout, so normal-mapped results differ.
            tangs = norms.Select(n => { Vector3 t = Vector3.Cross(n, Mathf.Abs(n.y) < 0.99f ? Vector3.up : Vector3.right).normalized; return new Vector4(t.x, t.y, t.z, -1f); }).ToArray();
        }
        public void MarkDynamic() { }
        /// <summary>
        /// Does nothing here, so index order stays exactly as set. Unity's Optimize reorders the
        /// mesh's vertices and indices.
        /// </summary>
        public void Optimize() { }
        public void UploadMeshData(bool markNoLongerReadable) { }
    }

    [Serializable]
    public struct BoneWeight
    {
        public int boneIndex0, boneIndex1, boneIndex2, boneIndex3;
        public float weight0, weight1, weight2, weight3;
    }

    public sealed class MeshFilter : Component
    {
        private Mesh meshField;
        private bool ownsMesh;
        public Mesh sharedMesh { get => meshField; set { meshField = value; ownsMesh = false; } }
        /// <summary>Unity's instancing rule: the first read gives this filter its own copy of the shared mesh.</summary>
        public Mesh mesh
        {
            get
            {
                if (meshField != null && !ownsMesh) { Mesh copy = meshField.CopyData(new Mesh()); copy.name = meshField.name + " Instance"; meshField = copy; ownsMesh = true; }
                else if (meshField == null) { meshField = new Mesh(); ownsMesh = true; }
                return meshField;
            }
            set { meshField = value; ownsMesh = true; }
        }
    }

    public class Renderer : Component
    {
        private Material[] mats = new Material[0];
        private ImmutableDictionary<int, object> block = ImmutableDictionary<int, object>.Empty;
        public bool enabled { get; set; } = true;
        /// <summary>
        /// Only checks enabled, active and forceRenderingOff. Unity's isVisible is true only while
        /// some camera renders the object, so an off-screen renderer reads true here but false in
        /// Unity.
        /// </summary>
        public bool isVisible => enabled && gameObject.activeInHierarchy && !forceRenderingOff;
        public bool forceRenderingOff { get; set; }
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public bool allowOcclusionWhenDynamic { get; set; } = true;
        public int sortingOrder { get; set; }
        /// <summary>
        /// Kept apart from sortingLayerName, so setting one never changes the other. In Unity both
        /// refer to the same sorting layer.
        /// </summary>
        public int sortingLayerID { get; set; }
        public string sortingLayerName { get; set; } = "Default";
        public uint renderingLayerMask { get; set; } = 1;
        public Transform probeAnchor { get; set; }
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public Matrix4x4 worldToLocalMatrix => transform.worldToLocalMatrix;

        public Material sharedMaterial { get => mats.Length > 0 ? mats[0] : null; set { if (mats.Length == 0) mats = new Material[1]; mats[0] = value; } }
        public Material[] sharedMaterials { get => (Material[])mats.Clone(); set => mats = (Material[])(value ?? new Material[0]).Clone(); }
        /// <summary>Unity's instancing rule: reading gives this renderer its own copies of its shared materials.</summary>
        public Material material { get { Instance(0); return sharedMaterial; } set => sharedMaterial = value; }
        public Material[] materials
        {
            get { for (int i = 0; i < mats.Length; i++) Instance(i); return sharedMaterials; }
            set => sharedMaterials = value;
        }
        private void Instance(int index)
        {
            if (index >= mats.Length || mats[index] == null || mats[index].instanceOwner == this) return;
            Material source = mats[index];
            mats[index] = new Material(source) { name = source.name + " (Instance)", instanceOwner = this };
        }
        public void GetSharedMaterials(List<Material> m) { m.Clear(); m.AddRange(mats); }
        public void GetMaterials(List<Material> m) { m.Clear(); m.AddRange(materials); }

        public bool HasPropertyBlock() => !block.IsEmpty;
        public void SetPropertyBlock(MaterialPropertyBlock properties) => block = properties?.values ?? ImmutableDictionary<int, object>.Empty;
        /// <summary>
        /// materialIndex is ignored, so one block is shared by every material slot. Unity keeps a
        /// separate block for each index.
        /// </summary>
        public void SetPropertyBlock(MaterialPropertyBlock properties, int materialIndex) => SetPropertyBlock(properties);
        public void GetPropertyBlock(MaterialPropertyBlock dest) => dest.values = block;
        public void GetPropertyBlock(MaterialPropertyBlock dest, int materialIndex) => GetPropertyBlock(dest);

        /// <summary>Bounds in the renderer's own space; the world bounds are these carried through its transform.</summary>
        internal virtual Bounds LocalBounds => default;
        internal virtual bool WorldSpace => false;
        public Bounds localBounds => LocalBounds;
        public Bounds bounds => WorldSpace ? LocalBounds : Transformed(LocalBounds, transform.localToWorldMatrix);
        internal static Bounds Transformed(Bounds b, Matrix4x4 m)
        {
            Vector3 c = m.MultiplyPoint3x4(b.center), e = b.extents, x = m.MultiplyVector(new Vector3(e.x, 0, 0)), y = m.MultiplyVector(new Vector3(0, e.y, 0)), z = m.MultiplyVector(new Vector3(0, 0, e.z));
            var ext = new Vector3(Mathf.Abs(x.x) + Mathf.Abs(y.x) + Mathf.Abs(z.x), Mathf.Abs(x.y) + Mathf.Abs(y.y) + Mathf.Abs(z.y), Mathf.Abs(x.z) + Mathf.Abs(y.z) + Mathf.Abs(z.z));
            return new Bounds(c, ext * 2f);
        }
    }

    public class MeshRenderer : Renderer
    {
        public Mesh additionalVertexStreams { get; set; }
        internal override Bounds LocalBounds { get { MeshFilter f = GetComponent<MeshFilter>(); return f && f.sharedMesh ? f.sharedMesh.bounds : default; } }
    }

    public class SkinnedMeshRenderer : Renderer
    {
        private Bounds? localBoundsField;
        private List<float> blendWeights = new();
        public Mesh sharedMesh { get; set; }
        public Transform[] bones { get; set; } = new Transform[0];
        public Transform rootBone { get; set; }
        public bool updateWhenOffscreen { get; set; }
        public SkinQuality quality { get; set; }
        public new Bounds localBounds { get => LocalBounds; set => localBoundsField = value; }
        internal override Bounds LocalBounds => localBoundsField ?? (sharedMesh ? sharedMesh.bounds : default);
        public float GetBlendShapeWeight(int index) => index < blendWeights.Count ? blendWeights[index] : 0f;
        public void SetBlendShapeWeight(int index, float value) { while (blendWeights.Count <= index) blendWeights.Add(0f); blendWeights[index] = value; }
        public void BakeMesh(Mesh mesh) => BakeMesh(mesh, false);
        /// <summary>Copies the shared mesh skinned by the current bone poses into this renderer's space.</summary>
        public void BakeMesh(Mesh mesh, bool useScale)
        {
            if (!sharedMesh) { mesh.Clear(); return; }
            // Blend shape weights set on this renderer are not applied in the bake. Unity bakes
            // them into the vertices.
            sharedMesh.CopyData(mesh);
            BoneWeight[] w = sharedMesh.boneWeights;
            Matrix4x4[] binds = sharedMesh.bindposes;
            if (w.Length != mesh.vertexCount || bones.Length == 0) return;
            Matrix4x4 toLocal = useScale ? transform.worldToLocalMatrix : Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
            var skin = new Matrix4x4[bones.Length];
            for (int i = 0; i < bones.Length; i++) skin[i] = bones[i] && i < binds.Length ? toLocal * bones[i].localToWorldMatrix * binds[i] : Matrix4x4.identity;
            Vector3[] v = mesh.vertices, n = mesh.normals;
            for (int i = 0; i < v.Length; i++)
            {
                BoneWeight b = w[i];
                Vector3 p = Vector3.zero, q = Vector3.zero, src = v[i], sn = i < n.Length ? n[i] : Vector3.zero;
                foreach (var (bone, weight) in new[] { (b.boneIndex0, b.weight0), (b.boneIndex1, b.weight1), (b.boneIndex2, b.weight2), (b.boneIndex3, b.weight3) })
                {
                    if (weight <= 0f || bone >= skin.Length) continue;
                    p += skin[bone].MultiplyPoint3x4(src) * weight;
                    q += skin[bone].MultiplyVector(sn) * weight;
                }
                v[i] = p;
                if (i < n.Length) n[i] = q.normalized;
            }
            mesh.vertices = v; mesh.normals = n;
            mesh.RecalculateBounds();
        }
        public void BakeMesh(Mesh mesh, Camera camera) => BakeMesh(mesh, false);
    }

    public class LineRenderer : Renderer
    {
        private Vector3[] points = new Vector3[2];
        public bool useWorldSpace { get; set; } = true;
        public bool loop { get; set; }
        public float startWidth { get => widthCurve.Evaluate(0f) * widthMultiplier; set => widthCurve = new AnimationCurve(new Keyframe(0f, value), new Keyframe(1f, endWidth)); }
        public float endWidth { get => widthCurve.Evaluate(1f) * widthMultiplier; set => widthCurve = new AnimationCurve(new Keyframe(0f, startWidth), new Keyframe(1f, value)); }
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public bool generateLightingData { get; set; }
        public int positionCount { get => points.Length; set => Array.Resize(ref points, Math.Max(0, value)); }
        public void SetPosition(int index, Vector3 position) => points[index] = position;
        public Vector3 GetPosition(int index) => points[index];
        public void SetPositions(Vector3[] positions) { positionCount = positions.Length; positions.CopyTo(points, 0); }
        public int GetPositions(Vector3[] positions) { int n = Math.Min(positions.Length, points.Length); Array.Copy(points, positions, n); return n; }
        /// <summary>A flat ribbon through the points, facing the camera (or up without one), in world space or local as the line is.</summary>
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false) => Ribbon(mesh, points, startWidth, endWidth, camera, !useWorldSpace);
        /// <summary>
        /// Builds vertices and triangles only, with the width lerped between the two end widths.
        /// There are no colours, UVs, caps or corners, and loop and the inner keys of widthCurve
        /// are ignored, so the result is a bare strip compared with Unity's bake.
        /// </summary>
        internal static void Ribbon(Mesh mesh, Vector3[] pts, float w0, float w1, Camera camera, bool local)
        {
            mesh.Clear();
            if (pts.Length < 2) return;
            var v = new Vector3[pts.Length * 2];
            var tris = new int[(pts.Length - 1) * 6];
            for (int i = 0; i < pts.Length; i++)
            {
                Vector3 along = pts[Math.Min(i + 1, pts.Length - 1)] - pts[Math.Max(i - 1, 0)];
                Vector3 view = camera ? camera.transform.position - pts[i] : Vector3.up;
                Vector3 side = Vector3.Cross(along, view).normalized * (Mathf.Lerp(w0, w1, (float)i / (pts.Length - 1)) * 0.5f);
                v[2 * i] = pts[i] - side; v[2 * i + 1] = pts[i] + side;
                if (i == 0) continue;
                int t = (i - 1) * 6, a = 2 * (i - 1);
                tris[t] = a; tris[t + 1] = a + 1; tris[t + 2] = a + 2; tris[t + 3] = a + 1; tris[t + 4] = a + 3; tris[t + 5] = a + 2;
            }
            mesh.vertices = v;
            mesh.triangles = tris;
            mesh.RecalculateNormals();
        }
        internal override bool WorldSpace => useWorldSpace;
        internal override Bounds LocalBounds
        {
            get
            {
                if (points.Length == 0) return default;
                var b = new Bounds(points[0], Vector3.zero);
                foreach (Vector3 p in points) b.Encapsulate(p);
                b.Expand(Mathf.Max(startWidth, endWidth));
                return b;
            }
        }
    }

    public class TrailRenderer : Renderer
    {
        private static readonly List<TrailRenderer> trails = new();
        private readonly List<(Vector3 point, float at)> points = new();
        public TrailRenderer() { trails.Add(this); }
        /// <summary>The engine's trail update, once per rendered frame: drops old points, adds the transform's position when it moved far enough.</summary>
        internal static void SampleAll()
        {
            trails.RemoveAll(t => !t);
            foreach (TrailRenderer t in trails.ToArray())
            {
                if (!t.enabled || !t.gameObject.activeInHierarchy) continue;
                t.Trim();
                Vector3 p = t.transform.position;
                if (t.emitting && (t.points.Count == 0 || (t.points[t.points.Count - 1].point - p).magnitude >= t.minVertexDistance)) t.AddPosition(p);
            }
        }
        public float time { get; set; } = 5f;
        /// <summary>
        /// startWidth and endWidth are stored apart from widthCurve here. In Unity they read and
        /// write the ends of that curve, so setting one shows in the other.
        /// </summary>
        public float startWidth { get; set; } = 1f;
        public float endWidth { get; set; } = 1f;
        public float widthMultiplier { get; set; } = 1f;
        public AnimationCurve widthCurve { get; set; } = AnimationCurve.Constant(0f, 1f, 1f);
        public Color startColor { get; set; } = Color.white;
        public Color endColor { get; set; } = Color.white;
        public Gradient colorGradient { get; set; } = new Gradient();
        public float minVertexDistance { get; set; } = 0.1f;
        public bool emitting { get; set; } = true;
        /// <summary>
        /// Stored only. Nothing here destroys the object when its trail runs out of points, as
        /// Unity does when this is set.
        /// </summary>
        public bool autodestruct { get; set; }
        public int numCapVertices { get; set; }
        public int numCornerVertices { get; set; }
        public LineAlignment alignment { get; set; }
        public LineTextureMode textureMode { get; set; }
        public int positionCount { get { Trim(); return points.Count; } }
        public Vector3 GetPosition(int index) => points[index].point;
        public int GetPositions(Vector3[] positions) { Trim(); int n = Math.Min(positions.Length, points.Count); for (int i = 0; i < n; i++) positions[i] = points[i].point; return n; }
        public void SetPositions(Vector3[] positions) { float now = Time.time; points.Clear(); foreach (Vector3 p in positions) points.Add((p, now)); }
        public void BakeMesh(Mesh mesh, Camera camera, bool useTransform = false) { Trim(); LineRenderer.Ribbon(mesh, points.Select(p => p.point).ToArray(), startWidth * widthMultiplier, endWidth * widthMultiplier, camera, false); }
        public void Clear() => points.Clear();
        public void AddPosition(Vector3 position) => points.Add((position, Time.time));
        private void Trim() => points.RemoveAll(p => Time.time - p.at > time);
        internal override bool WorldSpace => true;
        internal override Bounds LocalBounds
        {
            get
            {
                var b = new Bounds(transform.position, Vector3.zero);
                foreach (var p in points) b.Encapsulate(p.point);
                return b;
            }
        }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight, fadeTransitionWidth;
        public Renderer[] renderers;
        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers) { this.screenRelativeTransitionHeight = screenRelativeTransitionHeight; fadeTransitionWidth = 0f; this.renderers = renderers; }
    }

    public class LODGroup : Component
    {
        // Kept as plain arrays so that Instantiate remaps the renderers to the clone's.
        private float[] heights = new float[0];
        private Renderer[][] levels = new Renderer[0][];
        public bool enabled { get; set; } = true;
        public int lodCount => levels.Length;
        public float size { get; set; } = 1f;
        public LOD[] GetLODs() => levels.Select((r, i) => new LOD(heights[i], (Renderer[])r?.Clone())).ToArray();
        /// <summary>
        /// fadeTransitionWidth is not kept, so GetLODs always returns 0 for it. Unity stores it
        /// with each level.
        /// </summary>
        public void SetLODs(LOD[] value) { heights = value.Select(l => l.screenRelativeTransitionHeight).ToArray(); levels = value.Select(l => (Renderer[])l.renderers?.Clone()).ToArray(); }
        /// <summary>
        /// Does nothing, and no LOD level ever hides its renderers here. Unity shows only the
        /// forced level until ForceLOD(-1) is called.
        /// </summary>
        public void ForceLOD(int index) { }
    }

    public static class Graphics
    {
        /// <summary>
        /// Draws nothing. Unity queues the mesh to be rendered in the current frame.
        /// </summary>
        public static void DrawMesh(Mesh mesh, Vector3 position, Quaternion rotation, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera = null, int submeshIndex = 0, MaterialPropertyBlock properties = null, bool castShadows = true, bool receiveShadows = true, bool useLightProbes = true) { }
        public static void DrawMesh(Mesh mesh, Matrix4x4 matrix, Material material, int layer, Camera camera, int submeshIndex, MaterialPropertyBlock properties, ShadowCastingMode castShadows, bool receiveShadows = true, Transform probeAnchor = null, bool useLightProbes = true) { }
        public static void Blit(Texture source, RenderTexture dest) => RenderTexture.Copy(source, dest);
        /// <summary>
        /// The material is ignored and the source is copied just as in the plain Blit. Unity
        /// renders the source through this material's shader.
        /// </summary>
        public static void Blit(Texture source, RenderTexture dest, Material mat) => RenderTexture.Copy(source, dest);
    }

    public static class GL
    {
        public static bool sRGBWrite { get; set; }
        public static void Clear(bool clearDepth, bool clearColor, Color backgroundColor) { if (clearColor) RenderTexture.active?.Fill(backgroundColor); }
    }

    public static class DynamicGI
    {
        public static void UpdateEnvironment() { }
    }

    public static class RenderSettings
    {
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientLight { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientSkyColor { get => ambientLight; set => ambientLight = value; }
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static float ambientIntensity { get; set; } = 1f;
        public static float reflectionIntensity { get; set; } = 1f;
        public static Material skybox { get; set; }
        public static Light sun { get; set; }
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogDensity { get; set; } = 0.01f;
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    public static class QualitySettings
    {
        public static ColorSpace activeColorSpace { get; set; } = ColorSpace.Linear;
        public static int antiAliasing { get; set; }
        public static float shadowDistance { get; set; } = 150f;
        public static int vSyncCount { get; set; } = 1;
    }
}
