/*
 * Measures how directly a surface faces the camera on an object with non-uniform scale, and shapes
 * that value through a power curve. Get works in local space. It weights the view vector by the
 * squared scale and the normal by its inverse, which yields the cosine between the scaled vectors
 * without transforming each vertex. Edge precomputes x^power at 4097 evenly spaced points on [0,1]
 * and interpolates linearly between them.
 */
using System;
using UnityEngine;

internal readonly struct ArenaNecromancyFacing
{
    private readonly Vector3 camera, scaleSquared, inverseScaleSquared;
    private readonly bool orthographic;
    internal ArenaNecromancyFacing(Vector3 localCamera, Vector3 squaredScale, bool ortho)
    {
        camera = localCamera; scaleSquared = squaredScale; orthographic = ortho;
        inverseScaleSquared = new Vector3(1f / squaredScale.x, 1f / squaredScale.y, 1f / squaredScale.z);
    }
    internal float Get(Vector3 vertex, Vector3 normal)
    {
        // In orthographic mode, camera is used as a fixed direction and the vertex position is
        // ignored.
        float dx = camera.x - (orthographic ? 0f : vertex.x), dy = camera.y - (orthographic ? 0f : vertex.y), dz = camera.z - (orthographic ? 0f : vertex.z);
        float dot = normal.x * dx + normal.y * dy + normal.z * dz;
        float normalLength = normal.x * normal.x * inverseScaleSquared.x + normal.y * normal.y * inverseScaleSquared.y + normal.z * normal.z * inverseScaleSquared.z;
        float viewLength = dx * dx * scaleSquared.x + dy * dy * scaleSquared.y + dz * dz * scaleSquared.z;
        float factor = normalLength * viewLength;
        // A product that is tiny, zero or NaN fails the comparison and returns 0 rather than
        // dividing by a near-zero root.
        return !(factor > 1e-20f) ? 0f : dot / (float)Math.Sqrt((double)factor);
    }

    /// <summary>Shared lookup table for the edge power term.</summary>
    internal sealed class Edge
    {
        private const int Count = 4096;
        private readonly float power;
        private readonly float[] samples = new float[Count + 1];
        internal Edge(float exponent)
        {
            power = exponent;
            for (int i = 0; i <= Count; i++) samples[i] = (float)Math.Pow(i / (double)Count, power);
        }
        internal float Get(float front)
        {
            // Below one sample step the exact Math.Pow is used; at or above 1 the curve is clamped
            // to 1.
            if (front < 1f / Count) return (float)Math.Pow(front, power);
            if (front >= 1f) return 1f;
            float position = front * Count;
            int index = (int)position;
            // Example: front 0.5 gives position 2048, so the result is samples[2048] exactly;
            // since front is below 1, index + 1 never exceeds Count.
            return samples[index] + (samples[index + 1] - samples[index]) * (position - index);
        }
    }
}
