// Stand-in for Unity.Mathematics' float3 and bool3: a plain 3-component vector.
using System;
using UnityEngine;

namespace Unity.Mathematics
{
    public struct float3 : IEquatable<float3>
    {
        public float x, y, z;

        public static readonly float3 zero = default;

        public float3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }

        public static implicit operator float3(Vector3 v) => new(v.x, v.y, v.z);
        public static implicit operator Vector3(float3 v) => new(v.x, v.y, v.z);

        public static float3 operator +(float3 a, float3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
        public static float3 operator -(float3 a, float3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
        public static float3 operator -(float3 a) => new(-a.x, -a.y, -a.z);
        public static float3 operator *(float3 a, float b) => new(a.x * b, a.y * b, a.z * b);
        public static float3 operator *(float a, float3 b) => b * a;
        public static float3 operator /(float3 a, float b) => new(a.x / b, a.y / b, a.z / b);
        public static bool3 operator ==(float3 a, float3 b) => new(a.x == b.x, a.y == b.y, a.z == b.z);
        public static bool3 operator !=(float3 a, float3 b) => new(a.x != b.x, a.y != b.y, a.z != b.z);

        public bool Equals(float3 o) => x == o.x && y == o.y && z == o.z;
        public override bool Equals(object o) => o is float3 f && Equals(f);
        public override int GetHashCode() => HashCode.Combine(x, y, z);
        public override string ToString() => $"float3({x}f, {y}f, {z}f)";
    }

    public struct bool3
    {
        public bool x, y, z;

        public bool3(bool x, bool y, bool z) { this.x = x; this.y = y; this.z = z; }
    }

    public struct bool2
    {
        public bool x, y;

        public bool2(bool x, bool y) { this.x = x; this.y = y; }
    }

    public struct quaternion
    {
        public float x, y, z, w;

        public static readonly quaternion identity = new() { w = 1f };

        public static implicit operator Quaternion(quaternion q) => new(q.x, q.y, q.z, q.w);
    }
}
