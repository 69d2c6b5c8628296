// Stand-in for Unity.Mathematics' math: the functions src/ calls.
using System;

namespace Unity.Mathematics
{
    public static class math
    {
        public const float PI = MathF.PI;

        public static float sin(float x) => MathF.Sin(x);
        public static float length(float3 v) => MathF.Sqrt(v.x * v.x + v.y * v.y + v.z * v.z);
        public static float3 normalize(float3 v) => v / length(v);
        public static float3 lerp(float3 a, float3 b, float t) => a + (b - a) * t;
        public static bool any(bool3 v) => v.x || v.y || v.z;
    }
}
