// Stand-in for UnityEngine's textures, sprites and image conversion: pixels kept in memory, PNG decoded/encoded with StbImageSharp/StbImageWriteSharp.
using System;
using System.IO;
using System.Linq;

namespace UnityEngine
{
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }
    public enum TextureFormat { Alpha8 = 1, ARGB4444 = 2, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RGB565 = 7, R16 = 9, DXT1 = 10, DXT5 = 12, RGBA4444 = 13, BGRA32 = 14, RHalf = 15, RGHalf = 16, RGBAHalf = 17, RFloat = 18, RGFloat = 19, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Shadowmap = 3, RGB565 = 4, ARGB4444 = 5, ARGB1555 = 6, Default = 7, ARGB2101010 = 8, DefaultHDR = 9, ARGBFloat = 11, RGFloat = 12, RGHalf = 13, RFloat = 14, RHalf = 15, R8 = 16 }
    public enum RenderTextureReadWrite { Default, Linear, sRGB }
    public enum SpriteMeshType { FullRect, Tight }

    /// <summary>Base of textures: a pixel grid, row 0 at the bottom as in Unity.</summary>
    public class Texture : Object
    {
        internal int w, h;
        internal Color32[] pixels = new Color32[0];

        internal Texture() { }
        internal Texture(int width, int height) { Allocate(width, height); Assets.Loaded.Add(this); }
        internal void Allocate(int width, int height) { w = Math.Max(1, width); h = Math.Max(1, height); pixels = new Color32[w * h]; }
        internal override void DestroyNow() { base.DestroyNow(); Assets.Loaded.Remove(this); }

        public virtual int width { get => w; set => Allocate(value, h); }
        public virtual int height { get => h; set => Allocate(w, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        /// <summary>
        /// U and V share one wrap mode in this stub, so setting either one sets both, whereas Unity
        /// keeps the two apart.
        /// </summary>
        public TextureWrapMode wrapModeU { get => wrapMode; set => wrapMode = value; }
        public TextureWrapMode wrapModeV { get => wrapMode; set => wrapMode = value; }
        public int anisoLevel { get; set; } = 1;
        public float mipMapBias { get; set; }
        public int mipmapCount { get; internal set; } = 1;
        public Vector2 texelSize => new Vector2(1f / w, 1f / h);
        /// <summary>
        /// Always gives IntPtr.Zero because this stub has no GPU texture, whereas Unity returns the
        /// native handle.
        /// </summary>
        public IntPtr GetNativeTexturePtr() => IntPtr.Zero;

        internal Color32 Sample(int x, int y) => pixels[Mathf.Clamp(y, 0, h - 1) * w + Mathf.Clamp(x, 0, w - 1)];
        /// <summary>Copies this image into target, scaled by nearest sampling (a blit).</summary>
        internal void CopyTo(Texture target)
        {
            for (int y = 0; y < target.h; y++)
                for (int x = 0; x < target.w; x++)
                    target.pixels[y * target.w + x] = Sample(x * w / target.w, y * h / target.h);
        }
        internal void Fill(Color color) { Color32 c = color; Array.Fill(pixels, c); }
    }

    public class Texture2D : Texture
    {
        private static Texture2D white, black;
        private Texture2D() { }
        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain) : this(width, height, textureFormat, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat textureFormat, bool mipChain, bool linear) : base(width, height)
        {
            format = textureFormat;
            mipmapCount = mipChain ? 1 + (int)Math.Floor(Math.Log(Math.Max(w, h), 2)) : 1;
        }

        public TextureFormat format { get; private set; }
        public bool isReadable { get; internal set; } = true;
        public static Texture2D whiteTexture => white ??= Solid("UnityWhite", Color.white);
        public static Texture2D blackTexture => black ??= Solid("UnityBlack", Color.black);
        private static Texture2D Solid(string name, Color color) { var t = new Texture2D(4, 4) { name = name }; t.Fill(color); return t; }

        /// <summary>
        /// Coordinates outside the texture are always clamped to the edge here, whatever wrapMode
        /// says; Unity repeats them when the wrap mode is Repeat.
        /// </summary>
        public Color GetPixel(int x, int y) => Sample(x, y);
        public void SetPixel(int x, int y, Color color) { if (x >= 0 && y >= 0 && x < w && y < h) pixels[y * w + x] = color; }
        public Color GetPixelBilinear(float u, float v)
        {
            float x = u * w - 0.5f, y = v * h - 0.5f;
            int x0 = Mathf.FloorToInt(x), y0 = Mathf.FloorToInt(y);
            float fx = x - x0, fy = y - y0;
            Color a = Color.Lerp(Sample(x0, y0), Sample(x0 + 1, y0), fx), b = Color.Lerp(Sample(x0, y0 + 1), Sample(x0 + 1, y0 + 1), fx);
            return Color.Lerp(a, b, fy);
        }
        public Color[] GetPixels() => pixels.Select(p => (Color)p).ToArray();
        public Color[] GetPixels(int x, int y, int blockWidth, int blockHeight)
        {
            var block = new Color[blockWidth * blockHeight];
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) block[j * blockWidth + i] = pixels[(y + j) * w + x + i];
            return block;
        }
        public Color32[] GetPixels32() => (Color32[])pixels.Clone();
        public void SetPixels(Color[] colors) => SetPixels(0, 0, w, h, colors);
        public void SetPixels(int x, int y, int blockWidth, int blockHeight, Color[] colors)
        {
            for (int j = 0; j < blockHeight; j++)
                for (int i = 0; i < blockWidth; i++) pixels[(y + j) * w + x + i] = colors[j * blockWidth + i];
        }
        public void SetPixels32(Color32[] colors) { if (colors.Length < pixels.Length) throw new ArgumentException("Array size must be at least width*height"); Array.Copy(colors, pixels, pixels.Length); }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only makeNoLongerReadable has an effect here: nothing is uploaded and no mipmaps are
        /// built, and the pixel getters keep working after the texture is marked unreadable, where
        /// Unity throws.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { if (makeNoLongerReadable) isReadable = false; }
        public bool Resize(int width, int height) { Allocate(width, height); return true; }
        public bool Resize(int width, int height, TextureFormat format, bool hasMipMap) { this.format = format; return Resize(width, height); }
        /// <summary>
        /// Does nothing here, so the format and pixels stay as they are, whereas Unity compresses
        /// the texture.
        /// </summary>
        public void Compress(bool highQuality) { }
        /// <summary>Reads a block of the active render texture (a blank screen when none) into this texture.</summary>
        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps = true)
        {
            Texture from = RenderTexture.active;
            for (int j = 0; j < (int)source.height; j++)
                for (int i = 0; i < (int)source.width; i++)
                {
                    int x = destX + i, y = destY + j;
                    if (x < w && y < h) pixels[y * w + x] = from ? from.Sample((int)source.x + i, (int)source.y + j) : new Color32(0, 0, 0, 255);
                }
        }
        internal void SetFormat(TextureFormat value) => format = value;
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        private RenderTexture() { }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) : base(width, height) { this.depth = depth; this.format = format; }
        /// <summary>
        /// The readWrite argument is ignored in this stub.
        /// </summary>
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format, RenderTextureReadWrite readWrite) : this(width, height, depth, format) { }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool IsCreated() => created;
        private bool created;
        public bool Create() => created = true;
        public void Release() => created = false;
        public void DiscardContents() { }
        /// <summary>
        /// Each call makes a new texture here, whereas Unity reuses temporaries from a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depthBuffer = 0, RenderTextureFormat format = RenderTextureFormat.Default, RenderTextureReadWrite readWrite = RenderTextureReadWrite.Default) => new RenderTexture(width, height, depthBuffer, format) { name = "TempBuffer" };
        /// <summary>
        /// Destroys the texture at once instead of returning it to a pool as Unity does.
        /// </summary>
        public static void ReleaseTemporary(RenderTexture temp) { if (temp) DestroyImmediate(temp); }
        internal static void Copy(Texture source, RenderTexture dest)
        {
            if (source && dest) source.CopyTo(dest);
        }
    }

    public sealed class Sprite : Object
    {
        private Sprite() { }
        public Texture2D texture { get; private set; }
        public Rect rect { get; private set; }
        public Rect textureRect => rect;
        public Vector2 pivot { get; private set; }
        public float pixelsPerUnit { get; private set; }
        public Vector4 border { get; private set; }
        public bool packed => false;
        public Bounds bounds => new Bounds(new Vector3((rect.width / 2 - pivot.x) / pixelsPerUnit, (rect.height / 2 - pivot.y) / pixelsPerUnit, 0f), new Vector3(rect.width / pixelsPerUnit, rect.height / pixelsPerUnit, 0f));
        internal override void DestroyNow() { base.DestroyNow(); Assets.Loaded.Remove(this); }

        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot) => Create(texture, rect, pivot, 100f, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit) => Create(texture, rect, pivot, pixelsPerUnit, 0, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude) => Create(texture, rect, pivot, pixelsPerUnit, extrude, SpriteMeshType.Tight, Vector4.zero);
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType) => Create(texture, rect, pivot, pixelsPerUnit, extrude, meshType, Vector4.zero);
        /// <summary>The pivot is given normalised, as in Unity, and kept in pixels.</summary>
        public static Sprite Create(Texture2D texture, Rect rect, Vector2 pivot, float pixelsPerUnit, uint extrude, SpriteMeshType meshType, Vector4 border)
        {
            // The extrude and meshType arguments are ignored here because this stub builds no
            // sprite mesh.
            if (!texture) return null;
            var sprite = new Sprite { texture = texture, rect = rect, pivot = new Vector2(pivot.x * rect.width, pivot.y * rect.height), pixelsPerUnit = pixelsPerUnit, border = border };
            Assets.Loaded.Add(sprite);
            return sprite;
        }
    }

    public static class ImageConversion
    {
        /// <summary>Decodes a PNG (or JPG) into the texture, resizing it; false when the data is not an image.</summary>
        public static bool LoadImage(this Texture2D tex, byte[] data, bool markNonReadable)
        {
            if (data == null || data.Length == 0) return false;
            StbImageSharp.ImageResult image;
            try { image = StbImageSharp.ImageResult.FromMemory(data, StbImageSharp.ColorComponents.RedGreenBlueAlpha); }
            catch (Exception) { return false; }
            tex.Allocate(image.Width, image.Height);
            tex.SetFormat(image.SourceComp == StbImageSharp.ColorComponents.RedGreenBlue ? TextureFormat.RGB24 : TextureFormat.RGBA32);
            for (int y = 0; y < image.Height; y++)
                for (int x = 0; x < image.Width; x++)
                {
                    int i = ((image.Height - 1 - y) * image.Width + x) * 4;
                    tex.pixels[y * image.Width + x] = new Color32(image.Data[i], image.Data[i + 1], image.Data[i + 2], image.Data[i + 3]);
                }
            tex.isReadable = !markNonReadable;
            return true;
        }
        public static bool LoadImage(this Texture2D tex, byte[] data) => LoadImage(tex, data, false);

        public static byte[] EncodeToPNG(this Texture2D tex)
        {
            var rgba = new byte[tex.w * tex.h * 4];
            for (int y = 0; y < tex.h; y++)
                for (int x = 0; x < tex.w; x++)
                {
                    Color32 c = tex.pixels[y * tex.w + x];
                    int i = ((tex.h - 1 - y) * tex.w + x) * 4;
                    rgba[i] = c.r; rgba[i + 1] = c.g; rgba[i + 2] = c.b; rgba[i + 3] = c.a;
                }
            using var stream = new MemoryStream();
            new StbImageWriteSharp.ImageWriter().WritePng(rgba, tex.w, tex.h, StbImageWriteSharp.ColorComponents.RedGreenBlueAlpha, stream);
            return stream.ToArray();
        }
    }
}
