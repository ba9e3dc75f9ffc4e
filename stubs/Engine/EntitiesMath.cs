// Stand-in for Unity.Mathematics: the vector types and math functions the code and the AI stand-in use.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float2
    {
        public float x, y;
        public float2(float x, float y) { this.x = x; this.y = y; }
        public static float2 operator -(float2 a, float2 b) => new float2(a.x - b.x, a.y - b.y);
    }

    public struct float3
    {
        public float x, y, z;
        public static readonly float3 zero = default;
        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
        public static float3 operator -(float3 a, float3 b) => new float3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static implicit operator float3(Vector3 v) => new float3(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new Vector3(v.x, v.y, v.z);
    }

    public static class math
    {
        public static float length(float2 v) => (float)Math.Sqrt(v.x * v.x + v.y * v.y);
        public static float length(float3 v) => (float)Math.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        public static float distance(float2 a, float2 b) => length(a - b);
        public static float distance(float3 a, float3 b) => length(a - b);
        public static float min(float a, float b) => a < b ? a : b;
        public static float max(float a, float b) => a > b ? a : b;
    }
}
