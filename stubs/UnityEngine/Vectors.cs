// Stand-in for the Unity engine: vector value types (Vector2, Vector3, Vector2Int).
using System;
using System.Globalization;

namespace UnityEngine;

public struct Vector2
{
    public float x, y;

    public Vector2(float x, float y) { this.x = x; this.y = y; }

    public static Vector2 zero => new Vector2(0f, 0f);
    public static Vector2 one => new Vector2(1f, 1f);
    public static Vector2 up => new Vector2(0f, 1f);
    public static Vector2 down => new Vector2(0f, -1f);
    public static Vector2 right => new Vector2(1f, 0f);

    public float sqrMagnitude => x * x + y * y;
    public float magnitude => Mathf.Sqrt(sqrMagnitude);
    public Vector2 normalized { get { Vector2 v = this; v.Normalize(); return v; } }
    public void Normalize() { float m = magnitude; this = m > 1e-5f ? this / m : zero; }

    public static float Distance(Vector2 a, Vector2 b) => (a - b).magnitude;
    public static float Angle(Vector2 from, Vector2 to) => Vector3.Angle(from, to);
    public static float SignedAngle(Vector2 from, Vector2 to) => Angle(from, to) * Mathf.Sign(from.x * to.y - from.y * to.x);
    public static Vector2 MoveTowards(Vector2 current, Vector2 target, float maxDistanceDelta) => Vector3.MoveTowards(current, target, maxDistanceDelta);

    public static Vector2 operator +(Vector2 a, Vector2 b) => new Vector2(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new Vector2(a.x - b.x, a.y - b.y);
    public static Vector2 operator -(Vector2 a) => new Vector2(-a.x, -a.y);
    public static Vector2 operator *(Vector2 a, float d) => new Vector2(a.x * d, a.y * d);
    public static Vector2 operator /(Vector2 a, float d) => new Vector2(a.x / d, a.y / d);
    public static bool operator ==(Vector2 a, Vector2 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector2 a, Vector2 b) => !(a == b);
    public static implicit operator Vector2(Vector3 v) => new Vector2(v.x, v.y);
    public static implicit operator Vector3(Vector2 v) => new Vector3(v.x, v.y, 0f);

    public override bool Equals(object other) => other is Vector2 v && x == v.x && y == v.y;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2})", x, y);
}

public struct Vector3
{
    public float x, y, z;

    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public Vector3(float x, float y) { this.x = x; this.y = y; z = 0f; }

    public static Vector3 zero => new Vector3(0f, 0f, 0f);
    public static Vector3 up => new Vector3(0f, 1f, 0f);
    public static Vector3 down => new Vector3(0f, -1f, 0f);
    public static Vector3 right => new Vector3(1f, 0f, 0f);
    public static Vector3 forward => new Vector3(0f, 0f, 1f);

    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => Mathf.Sqrt(sqrMagnitude);
    public Vector3 normalized { get { Vector3 v = this; v.Normalize(); return v; } }
    public void Normalize() { float m = magnitude; this = m > 1e-5f ? this / m : zero; }

    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Angle(Vector3 from, Vector3 to)
    {
        float d = Mathf.Sqrt(from.sqrMagnitude * to.sqrMagnitude);
        return d < 1e-15f ? 0f : Mathf.Acos(Mathf.Clamp(Dot(from, to) / d, -1f, 1f)) * Mathf.Rad2Deg;
    }
    public static Vector3 MoveTowards(Vector3 current, Vector3 target, float maxDistanceDelta)
    {
        Vector3 d = target - current;
        float m = d.magnitude;
        return m <= maxDistanceDelta || m == 0f ? target : current + d / m * maxDistanceDelta;
    }

    public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator *(Vector3 a, float d) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => new Vector3(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator /(Vector3 a, float d) => new Vector3(a.x / d, a.y / d, a.z / d);

    public override bool Equals(object other) => other is Vector3 v && x == v.x && y == v.y && z == v.z;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Vector2Int
{
    public int x, y;

    public Vector2Int(int x, int y) { this.x = x; this.y = y; }

    public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);

    public override bool Equals(object other) => other is Vector2Int v && this == v;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => $"({x}, {y})";
}
