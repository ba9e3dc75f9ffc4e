// Stand-in for UnityEngine's Gradient, GradientColorKey and GradientAlphaKey (engine maths).
using System;

namespace UnityEngine;

[Serializable]
public struct GradientColorKey
{
    public Color color;
    public float time;

    public GradientColorKey(Color col, float time) { color = col; this.time = time; }
}

[Serializable]
public struct GradientAlphaKey
{
    public float alpha;
    public float time;

    public GradientAlphaKey(float alpha, float time) { this.alpha = alpha; this.time = time; }
}

[Serializable]
public class Gradient
{
    GradientColorKey[] m_ColorKeys = { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) };
    GradientAlphaKey[] m_AlphaKeys = { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(1f, 1f) };

    public GradientColorKey[] colorKeys
    {
        get => (GradientColorKey[])m_ColorKeys.Clone();
        set { m_ColorKeys = (GradientColorKey[])value.Clone(); Array.Sort(m_ColorKeys, (p, q) => p.time.CompareTo(q.time)); }
    }

    public GradientAlphaKey[] alphaKeys
    {
        get => (GradientAlphaKey[])m_AlphaKeys.Clone();
        set { m_AlphaKeys = (GradientAlphaKey[])value.Clone(); Array.Sort(m_AlphaKeys, (p, q) => p.time.CompareTo(q.time)); }
    }

    public void SetKeys(GradientColorKey[] colorKeys, GradientAlphaKey[] alphaKeys)
    {
        this.colorKeys = colorKeys;
        this.alphaKeys = alphaKeys;
    }

    // Blends linearly between the keys on each side of the time; before the first or after the last key the end key holds.
    public Color Evaluate(float time)
    {
        Color c = Color.white;
        int n = m_ColorKeys.Length;
        if (n > 0)
        {
            int i = 0;
            while (i < n && m_ColorKeys[i].time < time) i++;
            if (i == 0) c = m_ColorKeys[0].color;
            else if (i == n) c = m_ColorKeys[n - 1].color;
            else
            {
                GradientColorKey a = m_ColorKeys[i - 1], b = m_ColorKeys[i];
                c = Color.Lerp(a.color, b.color, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
            }
        }
        float alpha = 1f;
        n = m_AlphaKeys.Length;
        if (n > 0)
        {
            int i = 0;
            while (i < n && m_AlphaKeys[i].time < time) i++;
            if (i == 0) alpha = m_AlphaKeys[0].alpha;
            else if (i == n) alpha = m_AlphaKeys[n - 1].alpha;
            else
            {
                GradientAlphaKey a = m_AlphaKeys[i - 1], b = m_AlphaKeys[i];
                alpha = Mathf.Lerp(a.alpha, b.alpha, b.time > a.time ? (time - a.time) / (b.time - a.time) : 1f);
            }
        }
        return new Color(c.r, c.g, c.b, alpha);
    }
}
