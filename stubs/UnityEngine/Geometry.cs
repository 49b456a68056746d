// Stand-in for the Unity engine: Quaternion, Color, Color32, Rect and Bounds.
using System;
using System.Globalization;

namespace UnityEngine;

public struct Quaternion
{
    public float x, y, z, w;

    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }

    public static Quaternion identity => new Quaternion(0f, 0f, 0f, 1f);

    // Unity's order: z first, then x, then y.
    public static Quaternion Euler(float x, float y, float z) =>
        AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    public static Quaternion Euler(Vector3 euler) => Euler(euler.x, euler.y, euler.z);

    public static Quaternion AngleAxis(float angle, Vector3 axis)
    {
        axis.Normalize();
        float half = angle * Mathf.Deg2Rad * 0.5f, s = Mathf.Sin(half);
        return new Quaternion(axis.x * s, axis.y * s, axis.z * s, Mathf.Cos(half));
    }

    public static Quaternion Inverse(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

    public Vector3 eulerAngles
    {
        get
        {
            // Entries of the rotation matrix R = Ry * Rx * Rz.
            float m02 = 2f * (x * z + w * y), m22 = 1f - 2f * (x * x + y * y), m12 = 2f * (y * z - w * x);
            float m10 = 2f * (x * y + w * z), m11 = 1f - 2f * (x * x + z * z), m00 = 1f - 2f * (y * y + z * z), m20 = 2f * (x * z - w * y);
            float ex = Mathf.Asin(Mathf.Clamp(-m12, -1f, 1f));
            bool gimbal = Mathf.Abs(m12) >= 0.99999f;
            float ey = gimbal ? Mathf.Atan2(-m20, m00) : Mathf.Atan2(m02, m22), ez = gimbal ? 0f : Mathf.Atan2(m10, m11);
            return new Vector3(Wrap(ex), Wrap(ey), Wrap(ez));
        }
    }

    private static float Wrap(float radians)
    {
        float r = Mathf.Repeat(radians * Mathf.Rad2Deg, 360f);
        return r >= 360f - 1e-4f ? 0f : r;
    }

    public static Quaternion operator *(Quaternion a, Quaternion b) => new Quaternion(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y,
        a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x,
        a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);

    public static Vector3 operator *(Quaternion q, Vector3 v)
    {
        var u = new Vector3(q.x, q.y, q.z);
        Vector3 t = 2f * Vector3.Cross(u, v);
        return v + q.w * t + Vector3.Cross(u, t);
    }

    public override bool Equals(object other) => other is Quaternion q && x == q.x && y == q.y && z == q.z && w == q.w;
    public override int GetHashCode() => HashCode.Combine(x, y, z, w);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F5}, {1:F5}, {2:F5}, {3:F5})", x, y, z, w);
}

public struct Color
{
    public float r, g, b, a;

    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }

    public static Color red => new Color(1f, 0f, 0f);
    public static Color white => new Color(1f, 1f, 1f);
    public static Color gray => new Color(0.5f, 0.5f, 0.5f);
    public static Color clear => new Color(0f, 0f, 0f, 0f);

    public static Color Lerp(Color a, Color b, float t)
    {
        t = Mathf.Clamp01(t);
        return new Color(a.r + (b.r - a.r) * t, a.g + (b.g - a.g) * t, a.b + (b.b - a.b) * t, a.a + (b.a - a.a) * t);
    }

    public override bool Equals(object other) => other is Color c && r == c.r && g == c.g && b == c.b && a == c.a;
    public override int GetHashCode() => HashCode.Combine(r, g, b, a);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "RGBA({0:F3}, {1:F3}, {2:F3}, {3:F3})", r, g, b, a);
}

public struct Color32
{
    public byte r, g, b, a;

    public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; }

    private static byte ToByte(float f) => (byte)Mathf.Round(Mathf.Clamp01(f) * 255f);
    public static implicit operator Color32(Color c) => new Color32(ToByte(c.r), ToByte(c.g), ToByte(c.b), ToByte(c.a));
    public static implicit operator Color(Color32 c) => new Color(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);

    public override string ToString() => $"RGBA({r}, {g}, {b}, {a})";
}

public struct Rect
{
    public float x, y, width, height;

    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }

    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "(x:{0:F2}, y:{1:F2}, width:{2:F2}, height:{3:F2})", x, y, width, height);
}

public struct Bounds
{
    public Vector3 center, extents;

    public Bounds(Vector3 center, Vector3 size) { this.center = center; extents = size * 0.5f; }

    public Vector3 min => center - extents;
    public Vector3 max => center + extents;

    public override string ToString() => $"Center: {center}, Extents: {extents}";
}
