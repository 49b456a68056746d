// Stand-in for the Unity engine: Mathf and Random.
using System;

namespace UnityEngine;

public static class Mathf
{
    public const float PI = (float)Math.PI;
    public const float Deg2Rad = PI / 180f;
    public const float Rad2Deg = 180f / PI;
    public const float Infinity = float.PositiveInfinity;
    public static readonly float Epsilon = float.Epsilon;

    public static float Abs(float f) => Math.Abs(f);
    public static int Abs(int value) => Math.Abs(value);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(params float[] values) { float r = values.Length > 0 ? values[0] : 0f; foreach (float v in values) r = Min(r, v); return r; }
    public static int Min(params int[] values) { int r = values.Length > 0 ? values[0] : 0; foreach (int v in values) r = Min(r, v); return r; }
    public static float Max(params float[] values) { float r = values.Length > 0 ? values[0] : 0f; foreach (float v in values) r = Max(r, v); return r; }
    public static int Max(params int[] values) { int r = values.Length > 0 ? values[0] : 0; foreach (int v in values) r = Max(r, v); return r; }
    public static float Clamp(float value, float min, float max) => value < min ? min : value > max ? max : value;
    public static int Clamp(int value, int min, int max) => value < min ? min : value > max ? max : value;
    public static float Clamp01(float value) => Clamp(value, 0f, 1f);
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float LerpUnclamped(float a, float b, float t) => a + (b - a) * t;
    public static float InverseLerp(float a, float b, float value) => a != b ? Clamp01((value - a) / (b - a)) : 0f;
    public static float MoveTowards(float current, float target, float maxDelta) =>
        Abs(target - current) <= maxDelta ? target : current + Sign(target - current) * maxDelta;
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Sqrt(float f) => (float)Math.Sqrt(f);
    public static float Pow(float f, float p) => (float)Math.Pow(f, p);
    public static float Sin(float f) => (float)Math.Sin(f);
    public static float Cos(float f) => (float)Math.Cos(f);
    public static float Tan(float f) => (float)Math.Tan(f);
    public static float Asin(float f) => (float)Math.Asin(f);
    public static float Acos(float f) => (float)Math.Acos(f);
    public static float Atan(float f) => (float)Math.Atan(f);
    public static float Atan2(float y, float x) => (float)Math.Atan2(y, x);
    public static float Floor(float f) => (float)Math.Floor(f);
    public static float Ceil(float f) => (float)Math.Ceiling(f);
    public static float Round(float f) => (float)Math.Round(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static bool Approximately(float a, float b) => Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), Epsilon * 8f);
    public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
    public static float PingPong(float t, float length) => length - Abs(Repeat(t, length * 2f) - length);
    public static float DeltaAngle(float current, float target)
    {
        float d = Repeat(target - current, 360f);
        return d > 180f ? d - 360f : d;
    }
    public static float SmoothStep(float from, float to, float t)
    {
        t = Clamp01(t);
        t = -2f * t * t * t + 3f * t * t;
        return to * t + from * (1f - t);
    }
}

public static class Random
{
    private static System.Random rng = new System.Random();

    public static void InitState(int seed) => rng = new System.Random(seed);
    public static float value => (float)rng.NextDouble();
    public static float Range(float minInclusive, float maxInclusive) => minInclusive + (maxInclusive - minInclusive) * value;
    public static int Range(int minInclusive, int maxExclusive) =>
        maxExclusive > minInclusive ? rng.Next(minInclusive, maxExclusive) : maxExclusive < minInclusive ? rng.Next(maxExclusive + 1, minInclusive + 1) : minInclusive;
    public static Vector2 insideUnitCircle
    {
        get
        {
            float angle = value * 2f * Mathf.PI, r = Mathf.Sqrt(value);
            return new Vector2(Mathf.Cos(angle) * r, Mathf.Sin(angle) * r);
        }
    }
}
