// Stand-in for UnityEngine's Camera and Light: projection maths from the transform, render callbacks, no drawing.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags { Skybox = 1, Color = 2, SolidColor = 2, Depth = 3, Nothing = 4 }
    [Flags] public enum DepthTextureMode { None = 0, Depth = 1, DepthNormals = 2, MotionVectors = 4 }
    public enum LightType { Spot, Directional, Point, Area, Disc }
    public enum LightShadows { None, Hard, Soft }
    public enum LightRenderMode { Auto, ForcePixel, ForceVertex }

    public class Camera : Behaviour
    {
        public delegate void CameraCallback(Camera cam);
        public static CameraCallback onPreCull, onPreRender, onPostRender;
        private static readonly List<Camera> cameras = new();
        private readonly List<(CameraEvent evt, CommandBuffer buffer)> buffers = new();
        private float? aspectField;

        public Camera() { cameras.Add(this); }

        public static Camera current { get; private set; }
        public static Camera main => Live().FirstOrDefault(c => c.CompareTag("MainCamera"));
        public static Camera[] allCameras => Live().ToArray();
        public static int allCamerasCount => Live().Count();
        private static IEnumerable<Camera> Live()
        {
            cameras.RemoveAll(c => !c);
            return cameras.Where(c => c.isActiveAndEnabled);
        }

        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public bool orthographic { get; set; }
        public float orthographicSize { get; set; } = 5f;
        public float depth { get; set; }
        public int cullingMask { get; set; } = -1;
        public int eventMask { get; set; } = -1;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; set; } = new Color(0.19f, 0.3f, 0.47f, 0f);
        public RenderTexture targetTexture { get; set; }
        public Rect rect { get; set; } = new Rect(0f, 0f, 1f, 1f);
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool forceIntoRenderTexture { get; set; }
        public bool useOcclusionCulling { get; set; } = true;
        public DepthTextureMode depthTextureMode { get; set; }
        public int targetDisplay { get; set; }
        public float[] layerCullDistances { get; set; } = new float[32];

        public float aspect { get => aspectField ?? (pixelHeight > 0 ? (float)pixelWidth / pixelHeight : 1f); set => aspectField = value; }
        public void ResetAspect() => aspectField = null;
        private Vector2 TargetSize => targetTexture ? new Vector2(targetTexture.width, targetTexture.height) : new Vector2(Screen.width, Screen.height);
        public Rect pixelRect
        {
            get { Vector2 s = TargetSize; Rect r = rect; return new Rect(r.x * s.x, r.y * s.y, r.width * s.x, r.height * s.y); }
            set { Vector2 s = TargetSize; rect = new Rect(value.x / s.x, value.y / s.y, value.width / s.x, value.height / s.y); }
        }
        public int pixelWidth => (int)pixelRect.width;
        public int pixelHeight => (int)pixelRect.height;
        /// <summary>
        /// Always equal to the unscaled size here, while Unity applies dynamic resolution scaling.
        /// </summary>
        public int scaledPixelWidth => pixelWidth;
        public int scaledPixelHeight => pixelHeight;
        /// <summary>
        /// Always zero here; Unity reports the camera's world-space velocity.
        /// </summary>
        public Vector3 velocity => Vector3.zero;

        /// <summary>
        /// Both matrices are derived from the transform and cannot be assigned here, whereas Unity
        /// lets scripts set worldToCameraMatrix and projectionMatrix.
        /// </summary>
        public Matrix4x4 cameraToWorldMatrix => worldToCameraMatrix.inverse;
        /// <summary>Unity's view matrix: camera space looks down -z.</summary>
        public Matrix4x4 worldToCameraMatrix => Matrix4x4.Scale(new Vector3(1f, 1f, -1f)) * Matrix4x4.TRS(transform.position, transform.rotation, Vector3.one).inverse;
        public Matrix4x4 projectionMatrix
        {
            get
            {
                float n = nearClipPlane, f = farClipPlane;
                var m = new Matrix4x4();
                if (orthographic)
                {
                    m.m00 = 1f / (orthographicSize * aspect); m.m11 = 1f / orthographicSize; m.m22 = -2f / (f - n); m.m23 = -(f + n) / (f - n); m.m33 = 1f;
                    return m;
                }
                float t = 1f / Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
                m.m00 = t / aspect; m.m11 = t; m.m22 = -(f + n) / (f - n); m.m23 = -2f * f * n / (f - n); m.m32 = -1f;
                return m;
            }
        }

        // Camera space here: x right, y up, z forward (distance in front of the camera).
        private float HalfHeightAt(float z) => orthographic ? orthographicSize : z * Mathf.Tan(fieldOfView * 0.5f * Mathf.Deg2Rad);
        private Vector3 ToCamera(Vector3 world) => Quaternion.Inverse(transform.rotation) * (world - transform.position);
        private Vector3 FromCamera(Vector3 local) => transform.position + transform.rotation * local;

        public Vector3 WorldToViewportPoint(Vector3 position)
        {
            Vector3 q = ToCamera(position);
            float hh = HalfHeightAt(q.z);
            if (Mathf.Abs(hh) < 1e-12f) hh = 1e-12f;
            return new Vector3(0.5f + 0.5f * q.x / (hh * aspect), 0.5f + 0.5f * q.y / hh, q.z);
        }
        public Vector3 ViewportToWorldPoint(Vector3 position)
        {
            float hh = HalfHeightAt(position.z);
            return FromCamera(new Vector3((position.x * 2f - 1f) * hh * aspect, (position.y * 2f - 1f) * hh, position.z));
        }
        public Vector3 ViewportToScreenPoint(Vector3 position) { Rect r = pixelRect; return new Vector3(r.x + position.x * r.width, r.y + position.y * r.height, position.z); }
        public Vector3 ScreenToViewportPoint(Vector3 position) { Rect r = pixelRect; return new Vector3((position.x - r.x) / r.width, (position.y - r.y) / r.height, position.z); }
        public Vector3 WorldToScreenPoint(Vector3 position) => ViewportToScreenPoint(WorldToViewportPoint(position));
        public Vector3 ScreenToWorldPoint(Vector3 position) => ViewportToWorldPoint(ScreenToViewportPoint(position));
        public Ray ViewportPointToRay(Vector3 position)
        {
            Vector3 origin = ViewportToWorldPoint(new Vector3(position.x, position.y, nearClipPlane));
            return new Ray(origin, orthographic ? transform.forward : origin - transform.position);
        }
        public Ray ScreenPointToRay(Vector3 position) => ViewportPointToRay(ScreenToViewportPoint(position));

        public void CopyFrom(Camera other)
        {
            fieldOfView = other.fieldOfView; nearClipPlane = other.nearClipPlane; farClipPlane = other.farClipPlane;
            orthographic = other.orthographic; orthographicSize = other.orthographicSize; depth = other.depth;
            cullingMask = other.cullingMask; eventMask = other.eventMask; clearFlags = other.clearFlags; backgroundColor = other.backgroundColor;
            targetTexture = other.targetTexture; rect = other.rect; allowHDR = other.allowHDR; allowMSAA = other.allowMSAA;
            useOcclusionCulling = other.useOcclusionCulling; depthTextureMode = other.depthTextureMode; aspectField = other.aspectField;
            layerCullDistances = (float[])other.layerCullDistances.Clone();
            transform.SetPositionAndRotation(other.transform.position, other.transform.rotation);
            gameObject.layer = other.gameObject.layer;
        }

        /// <summary>
        /// Buffers are only stored and listed here; Render never executes them, whereas Unity runs
        /// each at its camera event.
        /// </summary>
        public void AddCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.Add((evt, buffer));
        public void RemoveCommandBuffer(CameraEvent evt, CommandBuffer buffer) => buffers.RemoveAll(b => b.evt == evt && b.buffer == buffer);
        public void RemoveCommandBuffers(CameraEvent evt) => buffers.RemoveAll(b => b.evt == evt);
        public void RemoveAllCommandBuffers() => buffers.Clear();
        public CommandBuffer[] GetCommandBuffers(CameraEvent evt) => buffers.Where(b => b.evt == evt).Select(b => b.buffer).ToArray();
        public int commandBufferCount => buffers.Count;

        /// <summary>Runs the render callbacks and clears the target; nothing is drawn.</summary>
        public void Render()
        {
            Camera previous = current;
            current = this;
            try
            {
                onPreCull?.Invoke(this);
                Message("OnPreCull");
                onPreRender?.Invoke(this);
                Message("OnPreRender");
                // A Skybox camera is filled with backgroundColor here, where Unity draws the
                // skybox.
                if (targetTexture && (clearFlags == CameraClearFlags.SolidColor || clearFlags == CameraClearFlags.Skybox)) targetTexture.Fill(backgroundColor);
                onPostRender?.Invoke(this);
                Message("OnPostRender");
            }
            finally { current = previous; }
        }
        private void Message(string name)
        {
            foreach (Component c in gameObject.components.ToArray())
                if (c is MonoBehaviour mb && mb.isActiveAndEnabled) EngineLoop.Send(mb, name, null);
        }

        /// <summary>The engine's render step, once per frame after LateUpdate: trails sampled, every enabled camera by depth, then the IMGUI pass (OnGUI).</summary>
        public static void RenderFrame()
        {
            TrailRenderer.SampleAll();
            foreach (Camera camera in Live().OrderBy(c => c.depth).ToArray())
                if (camera && camera.isActiveAndEnabled) camera.Render();
            GUI.Frame();
        }
    }

    public class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = Color.white;
        public float intensity { get; set; } = 1f;
        public float bounceIntensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public float spotAngle { get; set; } = 30f;
        public LightShadows shadows { get; set; }
        public float shadowStrength { get; set; } = 1f;
        public float shadowBias { get; set; } = 0.05f;
        public int cullingMask { get; set; } = -1;
        public LightRenderMode renderMode { get; set; }
        public float colorTemperature { get; set; } = 6570f;
    }
}
