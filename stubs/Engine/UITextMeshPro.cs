// Stand-in for TextMeshPro (TMPro): text components, font assets, settings and the input field.
using System;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using UnityEngine;
using UnityEngine.UI;

namespace TMPro
{
    public enum TextAlignmentOptions { TopLeft = 257, Top = 258, TopRight = 260, Left = 513, Center = 514, Right = 516, BottomLeft = 1025, Bottom = 1026, BottomRight = 1028 }

    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4 }

    public enum TextOverflowModes { Overflow, Ellipsis, Masking, Truncate }

    public struct VertexGradient
    {
        public Color topLeft, topRight, bottomLeft, bottomRight;
        public VertexGradient(Color topLeft, Color topRight, Color bottomLeft, Color bottomRight) { this.topLeft = topLeft; this.topRight = topRight; this.bottomLeft = bottomLeft; this.bottomRight = bottomRight; }
    }

    public class TMP_FontAsset : ScriptableObject
    {
        public Material material;
    }

    public static class TMP_Settings
    {
        public static TMP_FontAsset defaultFontAsset { get; set; }
    }

    /// <summary>
    /// TMP_Text does not override OnPopulateMesh, so Geometry yields Graphic's single colored quad,
    /// where TextMeshPro generates a quad per glyph.
    /// </summary>
    public abstract class TMP_Text : MaskableGraphic
    {
        private string value = "";
        public virtual string text { get => value; set { this.value = value ?? ""; SetVerticesDirty(); } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; }
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextOverflowModes overflowMode { get; set; }
        public float characterSpacing { get; set; }
        public Color32 outlineColor { get; set; } = new Color32(0, 0, 0, 255);
        public float outlineWidth { get; set; }
        public bool richText { get; set; } = true;
        public bool enableWordWrapping { get; set; } = true;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; }
        public float fontSizeMax { get; set; }
        public bool enableVertexGradient { get; set; }
        public VertexGradient colorGradient { get; set; }
        public float alpha { get => color.a; set { Color c = color; c.a = value; color = c; } }
        public Material fontSharedMaterial { get => material; set => material = value; }
        [NonSerialized] private Mesh textMesh;
        /// <summary>The text's mesh; the stand-in lays out no glyphs, so it stays empty.</summary>
        public Mesh mesh => textMesh ? textMesh : textMesh = new Mesh { name = "TextMeshPro mesh" };

        /// <summary>Plain text measure: half an em per visible character (rich-text tags skipped), one line per newline.</summary>
        public Vector2 GetPreferredValues(string value)
        {
            string[] lines = Regex.Replace(value ?? "", "<[^>]*>", "").Split('\n');
            float widest = 0f;
            foreach (string line in lines) widest = Mathf.Max(widest, line.Length * (fontSize * 0.5f + characterSpacing * fontSize * 0.01f));
            return new Vector2(widest, lines.Length * fontSize * 1.2f);
        }
        public float preferredWidth => GetPreferredValues(text).x;
    }

    public class TextMeshProUGUI : TMP_Text { }
    public class TextMeshPro : TMP_Text { }
    public class TMP_SubMeshUI : MaskableGraphic
    {
        [NonSerialized] private Mesh subMesh;
        public Mesh mesh => subMesh ? subMesh : subMesh = new Mesh { name = "TextMeshPro sub mesh" };
    }

    public class TMP_InputField : Selectable
    {
        /// <summary>
        /// Empty in this stub, whereas TextMeshPro's input field does per-frame input work in
        /// LateUpdate.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        protected virtual void LateUpdate() { }
    }
}
