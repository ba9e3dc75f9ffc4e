// Stand-in for UnityEngine's Color (engine maths).
using System;

namespace UnityEngine;

[Serializable]
public struct Color : IEquatable<Color>
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) { this.r = r; this.g = g; this.b = b; a = 1f; }

    public static Color white => new Color(1f, 1f, 1f, 1f);
    public static Color black => new Color(0f, 0f, 0f, 1f);
    public static Color clear => new Color(0f, 0f, 0f, 0f);
    public static Color red => new Color(1f, 0f, 0f, 1f);
    public static Color blue => new Color(0f, 0f, 1f, 1f);

    // The sRGB transfer curve; alpha is left as it is.
    public Color linear => new Color(ToLinear(r), ToLinear(g), ToLinear(b), a);
    public Color gamma => new Color(ToGamma(r), ToGamma(g), ToGamma(b), a);

    static float ToLinear(float c)
    {
        if (c <= 0.04045f) return c / 12.92f;
        return c < 1f ? (float)Math.Pow((c + 0.055f) / 1.055f, 2.4f) : (float)Math.Pow(c, 2.2f);
    }

    static float ToGamma(float c)
    {
        if (c <= 0f) return 0f;
        if (c <= 0.0031308f) return 12.92f * c;
        return c < 1f ? 1.055f * (float)Math.Pow(c, 1f / 2.4f) - 0.055f : (float)Math.Pow(c, 1f / 2.2f);
    }

    public static Color Lerp(Color a, Color b, float t)
    {
        t = Mathf.Clamp01(t);
        return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    public static Color operator +(Color a, Color b) => new Color(a.r + b.r, a.g + b.g, a.b + b.b, a.a + b.a);
    public static Color operator -(Color a, Color b) => new Color(a.r - b.r, a.g - b.g, a.b - b.b, a.a - b.a);
    public static Color operator *(Color a, Color b) => new Color(a.r * b.r, a.g * b.g, a.b * b.b, a.a * b.a);
    public static Color operator *(Color a, float f) => new Color(a.r * f, a.g * f, a.b * f, a.a * f);
    public static Color operator *(float f, Color a) => new Color(a.r * f, a.g * f, a.b * f, a.a * f);
    public static Color operator /(Color a, float f) => new Color(a.r / f, a.g / f, a.b / f, a.a / f);

    public static bool operator ==(Color lhs, Color rhs) => (Vector4)lhs == (Vector4)rhs;
    public static bool operator !=(Color lhs, Color rhs) => !(lhs == rhs);

    public static implicit operator Vector4(Color c) => new Vector4(c.r, c.g, c.b, c.a);
    public static implicit operator Color(Vector4 v) => new Color(v.x, v.y, v.z, v.w);

    public bool Equals(Color other) => r == other.r && g == other.g && b == other.b && a == other.a;
    public override bool Equals(object other) => other is Color c && Equals(c);
    public override int GetHashCode() => ((Vector4)this).GetHashCode();

    public override string ToString() =>
        "RGBA(" + Mathf.Text(r, "F3") + ", " + Mathf.Text(g, "F3") + ", "
        + Mathf.Text(b, "F3") + ", " + Mathf.Text(a, "F3") + ")";
}
