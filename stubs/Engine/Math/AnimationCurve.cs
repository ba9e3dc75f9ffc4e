// Stand-in for UnityEngine's AnimationCurve, Keyframe, WrapMode and WeightedMode (engine maths).
using System;
using System.Collections.Generic;

namespace UnityEngine;

public enum WrapMode { Default = 0, Once = 1, Clamp = 1, Loop = 2, PingPong = 4, ClampForever = 8 }

[Flags]
public enum WeightedMode { None = 0, In = 1, Out = 2, Both = 3 }

[Serializable]
public struct Keyframe
{
    const float DefaultWeight = 1f / 3f;

    public float time, value, inTangent, outTangent, inWeight, outWeight;
    public WeightedMode weightedMode;

    public Keyframe(float time, float value) : this(time, value, 0f, 0f) { }

    public Keyframe(float time, float value, float inTangent, float outTangent)
    {
        this.time = time; this.value = value; this.inTangent = inTangent; this.outTangent = outTangent;
        inWeight = DefaultWeight; outWeight = DefaultWeight; weightedMode = WeightedMode.None;
    }
}

[Serializable]
public class AnimationCurve
{
    Keyframe[] m_Keys;

    public WrapMode preWrapMode { get; set; } = WrapMode.ClampForever;
    public WrapMode postWrapMode { get; set; } = WrapMode.ClampForever;

    public AnimationCurve(params Keyframe[] keys) { this.keys = keys; }
    public AnimationCurve() { m_Keys = Array.Empty<Keyframe>(); }

    public Keyframe[] keys
    {
        get => (Keyframe[])m_Keys.Clone();
        set
        {
            // Stable sort by time, as a curve keeps its keys in time order.
            Keyframe[] sorted = value ?? Array.Empty<Keyframe>();
            int[] order = new int[sorted.Length];
            for (int i = 0; i < order.Length; i++) order[i] = i;
            Array.Sort(order, (p, q) => sorted[p].time != sorted[q].time ? sorted[p].time.CompareTo(sorted[q].time) : p.CompareTo(q));
            m_Keys = new Keyframe[sorted.Length];
            for (int i = 0; i < order.Length; i++) m_Keys[i] = sorted[order[i]];
        }
    }

    public int length => m_Keys.Length;
    public Keyframe this[int index] => m_Keys[index];

    public static AnimationCurve Linear(float timeStart, float valueStart, float timeEnd, float valueEnd)
    {
        if (timeStart == timeEnd) return new AnimationCurve(new Keyframe(timeStart, valueStart));
        float tangent = (valueEnd - valueStart) / (timeEnd - timeStart);
        return new AnimationCurve(new Keyframe(timeStart, valueStart, 0f, tangent), new Keyframe(timeEnd, valueEnd, tangent, 0f));
    }

    public static AnimationCurve Constant(float timeStart, float timeEnd, float value) =>
        Linear(timeStart, value, timeEnd, value);

    // Inserts in time order; a key at a time already held is refused with -1.
    public int AddKey(Keyframe key)
    {
        int index = 0;
        while (index < m_Keys.Length && m_Keys[index].time < key.time) index++;
        if (index < m_Keys.Length && m_Keys[index].time == key.time) return -1;
        var list = new List<Keyframe>(m_Keys);
        list.Insert(index, key);
        m_Keys = list.ToArray();
        return index;
    }

    // The new key takes the slope the curve had at that time, so the curve keeps its shape near it.
    public int AddKey(float time, float value)
    {
        float slope = 0f;
        if (m_Keys.Length > 1)
        {
            const float h = 1E-3f;
            slope = (Evaluate(time + h) - Evaluate(time - h)) / (2f * h);
        }
        return AddKey(new Keyframe(time, value, slope, slope));
    }

    public float Evaluate(float time)
    {
        int n = m_Keys.Length;
        if (n == 0) return 0f;
        if (n == 1) return m_Keys[0].value;
        float start = m_Keys[0].time, end = m_Keys[n - 1].time, span = end - start;
        if (time < start) time = Wrap(time, start, span, preWrapMode);
        else if (time > end) time = Wrap(time, start, span, postWrapMode);
        if (time <= start) return m_Keys[0].value;
        if (time >= end) return m_Keys[n - 1].value;
        int i = 1;
        while (m_Keys[i].time < time) i++;
        return Segment(m_Keys[i - 1], m_Keys[i], time);
    }

    static float Wrap(float time, float start, float span, WrapMode mode)
    {
        if (span <= 0f) return start;
        if (mode == WrapMode.Loop) return start + Mathf.Repeat(time - start, span);
        if (mode == WrapMode.PingPong)
        {
            float t = Mathf.Repeat(time - start, span * 2f);
            return start + (t > span ? span * 2f - t : t);
        }
        return Mathf.Clamp(time, start, start + span);
    }

    static float Segment(Keyframe a, Keyframe b, float time)
    {
        float dt = b.time - a.time;
        if (dt <= 0f) return b.value;
        if (float.IsInfinity(a.outTangent) || float.IsInfinity(b.inTangent)) return a.value;
        float t = (time - a.time) / dt;
        bool outWeighted = (a.weightedMode & WeightedMode.Out) != 0, inWeighted = (b.weightedMode & WeightedMode.In) != 0;
        if (!outWeighted && !inWeighted)
        {
            float m0 = a.outTangent * dt, m1 = b.inTangent * dt;
            float t2 = t * t, t3 = t2 * t;
            return (2f * t3 - 3f * t2 + 1f) * a.value + (t3 - 2f * t2 + t) * m0 + (-2f * t3 + 3f * t2) * b.value + (t3 - t2) * m1;
        }
        // A weighted segment is a cubic Bezier in (time, value); solve its time polynomial for t first.
        float wOut = outWeighted ? a.outWeight : 1f / 3f, wIn = inWeighted ? b.inWeight : 1f / 3f;
        float x1 = wOut, x2 = 1f - wIn;
        float y0 = a.value, y1 = a.value + a.outTangent * dt * wOut, y2 = b.value - b.inTangent * dt * wIn, y3 = b.value;
        float lo = 0f, hi = 1f, s = t;
        for (int k = 0; k < 40; k++)
        {
            float u = 1f - s, x = 3f * u * u * s * x1 + 3f * u * s * s * x2 + s * s * s;
            if (Math.Abs(x - t) < 1E-6f) break;
            if (x < t) lo = s; else hi = s;
            s = (lo + hi) * 0.5f;
        }
        float v = 1f - s;
        return v * v * v * y0 + 3f * v * v * s * y1 + 3f * v * s * s * y2 + s * s * s * y3;
    }
}
