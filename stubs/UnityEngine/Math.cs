// Stand-in for Unity's UnityEngine (not the real engine): vectors, quaternions, matrices, colours, rects, Mathf, Random.
using System;
using System.Globalization;
using System.Linq;

namespace UnityEngine;

public struct Vector2 {
    public float x, y;
    public Vector2(float x, float y) { this.x = x; this.y = y; }
    public static Vector2 operator +(Vector2 a, Vector2 b) => new(a.x + b.x, a.y + b.y);
    public static Vector2 operator -(Vector2 a, Vector2 b) => new(a.x - b.x, a.y - b.y);
    public static Vector2 operator *(Vector2 a, float d) => new(a.x * d, a.y * d);
    public static implicit operator Vector3(Vector2 v) => new(v.x, v.y, 0f);
    public static implicit operator Vector2(Vector3 v) => new(v.x, v.y);
}

public struct Vector2Int {
    public int x, y;
    public Vector2Int(int x, int y) { this.x = x; this.y = y; }
    public static bool operator ==(Vector2Int a, Vector2Int b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2Int a, Vector2Int b) => !(a == b);
    public override bool Equals(object o) => o is Vector2Int v && v == this;
    public override int GetHashCode() => HashCode.Combine(x, y);
    public override string ToString() => "(" + x + ", " + y + ")";
}

public struct Vector3 {
    public float x, y, z;
    public Vector3(float x, float y, float z) { this.x = x; this.y = y; this.z = z; }
    public static Vector3 zero => new(0, 0, 0); public static Vector3 one => new(1, 1, 1);
    public static Vector3 up => new(0, 1, 0); public static Vector3 down => new(0, -1, 0);
    public static Vector3 forward => new(0, 0, 1); public static Vector3 back => new(0, 0, -1);
    public static Vector3 right => new(1, 0, 0); public static Vector3 left => new(-1, 0, 0);
    public static Vector3 operator +(Vector3 a, Vector3 b) => new(a.x + b.x, a.y + b.y, a.z + b.z);
    public static Vector3 operator -(Vector3 a, Vector3 b) => new(a.x - b.x, a.y - b.y, a.z - b.z);
    public static Vector3 operator -(Vector3 a) => new(-a.x, -a.y, -a.z);
    public static Vector3 operator *(Vector3 a, float d) => new(a.x * d, a.y * d, a.z * d);
    public static Vector3 operator *(float d, Vector3 a) => a * d;
    public static Vector3 operator /(Vector3 a, float d) => new(a.x / d, a.y / d, a.z / d);
    public static bool operator ==(Vector3 a, Vector3 b) => (a - b).sqrMagnitude < 1e-10f;
    public static bool operator !=(Vector3 a, Vector3 b) => !(a == b);
    public override bool Equals(object o) => o is Vector3 v && x == v.x && y == v.y && z == v.z;
    public override int GetHashCode() => HashCode.Combine(x, y, z);
    public float sqrMagnitude => x * x + y * y + z * z;
    public float magnitude => MathF.Sqrt(sqrMagnitude);
    public Vector3 normalized => magnitude > 1e-5f ? this / magnitude : zero;
    public void Normalize() => this = normalized;
    public static float Dot(Vector3 a, Vector3 b) => a.x * b.x + a.y * b.y + a.z * b.z;
    public static Vector3 Cross(Vector3 a, Vector3 b) => new(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x);
    public static float Distance(Vector3 a, Vector3 b) => (a - b).magnitude;
    public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => a + (b - a) * Mathf.Clamp01(t);
    public static Vector3 MoveTowards(Vector3 a, Vector3 b, float maxDelta) => (b - a).magnitude <= maxDelta ? b : a + (b - a).normalized * maxDelta;
    public static Vector3 ClampMagnitude(Vector3 v, float max) => v.sqrMagnitude > max * max ? v.normalized * max : v;
    internal static Vector3 Mul(Vector3 a, Vector3 b) => new(a.x * b.x, a.y * b.y, a.z * b.z);
    public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:F2}, {1:F2}, {2:F2})", x, y, z);
}

public struct Quaternion {
    public float x, y, z, w;
    public Quaternion(float x, float y, float z, float w) { this.x = x; this.y = y; this.z = z; this.w = w; }
    public static Quaternion identity => new(0, 0, 0, 1);
    public static Quaternion AngleAxis(float angle, Vector3 axis) {
        Vector3 n = axis.normalized * MathF.Sin(angle * Mathf.Deg2Rad / 2f);
        return new(n.x, n.y, n.z, MathF.Cos(angle * Mathf.Deg2Rad / 2f));
    }
    // Unity's order: z, then x, then y (about the fixed axes).
    public static Quaternion Euler(float x, float y, float z) => AngleAxis(y, Vector3.up) * AngleAxis(x, Vector3.right) * AngleAxis(z, Vector3.forward);
    // Yaw and pitch onto forward, then the roll that turns up toward `up`.
    public static Quaternion LookRotation(Vector3 forward, Vector3 up) {
        Vector3 f = forward.normalized;
        // A zero forward returns identity silently here; Unity also returns identity but logs a
        // message.
        if (f == Vector3.zero) return identity;
        Quaternion q = Euler(-MathF.Asin(Mathf.Clamp(f.y, -1f, 1f)) * Mathf.Rad2Deg, MathF.Atan2(f.x, f.z) * Mathf.Rad2Deg, 0f);
        Vector3 u = q * Vector3.up, want = up - f * Vector3.Dot(up, f);
        return AngleAxis(MathF.Atan2(Vector3.Dot(Vector3.Cross(u, want), f), Vector3.Dot(u, want)) * Mathf.Rad2Deg, f) * q;
    }
    public static Quaternion LookRotation(Vector3 forward) => LookRotation(forward, Vector3.up);
    public static Quaternion Inverse(Quaternion q) { float n = q.x * q.x + q.y * q.y + q.z * q.z + q.w * q.w; return n > 0 ? new(-q.x / n, -q.y / n, -q.z / n, q.w / n) : identity; }
    public static Quaternion operator *(Quaternion a, Quaternion b) => new(
        a.w * b.x + a.x * b.w + a.y * b.z - a.z * b.y, a.w * b.y + a.y * b.w + a.z * b.x - a.x * b.z,
        a.w * b.z + a.z * b.w + a.x * b.y - a.y * b.x, a.w * b.w - a.x * b.x - a.y * b.y - a.z * b.z);
    public static Vector3 operator *(Quaternion q, Vector3 v) { Vector3 u = new(q.x, q.y, q.z), t = Vector3.Cross(u, v) * 2f; return v + t * q.w + Vector3.Cross(u, t); }
}

// Affine only (columns x, y, z, translation t): all the GUI needs.
public struct Matrix4x4 {
    /// <summary>
    /// Only three direction columns and a translation are stored, so there is no element indexer
    /// and no projective row, and a perspective matrix cannot be held, unlike Unity's full 4x4
    /// matrix.
    /// </summary>
    Vector3 x, y, z, t;
    public static Matrix4x4 identity => new() { x = Vector3.right, y = Vector3.up, z = Vector3.forward };
    public static Matrix4x4 TRS(Vector3 pos, Quaternion q, Vector3 s) => new() { x = q * Vector3.right * s.x, y = q * Vector3.up * s.y, z = q * Vector3.forward * s.z, t = pos };
    Vector3 Dir(Vector3 v) => x * v.x + y * v.y + z * v.z;
    public static Matrix4x4 operator *(Matrix4x4 a, Matrix4x4 b) => new() { x = a.Dir(b.x), y = a.Dir(b.y), z = a.Dir(b.z), t = a.MultiplyPoint3x4(b.t) };
    public Vector3 MultiplyPoint3x4(Vector3 p) => Dir(p) + t;
    public Matrix4x4 inverse {
        get {
            float d = Vector3.Dot(x, Vector3.Cross(y, z));
            if (d == 0f) return new();
            Vector3 a = Vector3.Cross(y, z) / d, b = Vector3.Cross(z, x) / d, c = Vector3.Cross(x, y) / d;
            var m = new Matrix4x4 { x = new(a.x, b.x, c.x), y = new(a.y, b.y, c.y), z = new(a.z, b.z, c.z) };
            m.t = -m.Dir(t); return m;
        }
    }
}

public struct Color {
    public float r, g, b, a;
    public Color(float r, float g, float b, float a) { this.r = r; this.g = g; this.b = b; this.a = a; }
    public Color(float r, float g, float b) : this(r, g, b, 1f) { }
    public static Color white => new(1, 1, 1); public static Color black => new(0, 0, 0); public static Color clear => new(0, 0, 0, 0);
    public static Color red => new(1, 0, 0); public static Color green => new(0, 1, 0);
    public static Color Lerp(Color x, Color y, float t) { t = Mathf.Clamp01(t); return new(x.r + (y.r - x.r) * t, x.g + (y.g - x.g) * t, x.b + (y.b - x.b) * t, x.a + (y.a - x.a) * t); }
    public static Color operator *(Color c, float d) => new(c.r * d, c.g * d, c.b * d, c.a * d);
    static byte B(float f) => (byte)Math.Round(Mathf.Clamp01(f) * 255f);
    public static implicit operator Color32(Color c) => new(B(c.r), B(c.g), B(c.b), B(c.a));
    public static implicit operator Color(Color32 c) => new(c.r / 255f, c.g / 255f, c.b / 255f, c.a / 255f);
}

public struct Color32 { public byte r, g, b, a; public Color32(byte r, byte g, byte b, byte a) { this.r = r; this.g = g; this.b = b; this.a = a; } }

public struct Rect {
    public float x, y, width, height;
    public Rect(float x, float y, float width, float height) { this.x = x; this.y = y; this.width = width; this.height = height; }
    public float xMin => x; public float yMin => y; public float xMax => x + width; public float yMax => y + height;
    public Vector2 center => new(x + width / 2f, y + height / 2f);
    public bool Contains(Vector2 p) => p.x >= x && p.x < xMax && p.y >= y && p.y < yMax;
}

public class RectOffset {
    public int left, right, top, bottom;
    public RectOffset() { }
    public RectOffset(int left, int right, int top, int bottom) { this.left = left; this.right = right; this.top = top; this.bottom = bottom; }
}

public struct Bounds {
    public Vector3 center, size;
    public Bounds(Vector3 center, Vector3 size) { this.center = center; this.size = size; }
    public Vector3 extents => size * 0.5f; public Vector3 min => center - extents; public Vector3 max => center + extents;
}

public static class Mathf {
    public const float PI = MathF.PI, Rad2Deg = 180f / PI, Deg2Rad = PI / 180f, Infinity = float.PositiveInfinity, Epsilon = float.Epsilon;
    public static float Abs(float f) => Math.Abs(f); public static int Abs(int i) => Math.Abs(i);
    public static float Min(float a, float b) => a < b ? a : b;
    public static int Min(int a, int b) => a < b ? a : b;
    public static float Max(float a, float b) => a > b ? a : b;
    public static int Max(int a, int b) => a > b ? a : b;
    public static float Min(params float[] v) => v.Length > 0 ? v.Min() : 0;
    public static int Min(params int[] v) => v.Length > 0 ? v.Min() : 0;
    public static float Max(params float[] v) => v.Length > 0 ? v.Max() : 0;
    public static int Max(params int[] v) => v.Length > 0 ? v.Max() : 0;
    public static float Clamp(float v, float min, float max) => v < min ? min : v > max ? max : v;
    public static int Clamp(int v, int min, int max) => v < min ? min : v > max ? max : v;
    public static float Clamp01(float v) => Clamp(v, 0f, 1f);
    public static float Sqrt(float f) => MathF.Sqrt(f); public static float Sin(float f) => MathF.Sin(f); public static float Cos(float f) => MathF.Cos(f);
    public static float Atan2(float y, float x) => MathF.Atan2(y, x);
    public static float Pow(float f, float p) => MathF.Pow(f, p);
    public static float Exp(float p) => MathF.Exp(p);
    public static float Sign(float f) => f >= 0f ? 1f : -1f;
    public static float Lerp(float a, float b, float t) => a + (b - a) * Clamp01(t);
    public static float InverseLerp(float a, float b, float v) => a != b ? Clamp01((v - a) / (b - a)) : 0f;
    public static float SmoothStep(float from, float to, float t) { t = Clamp01(t); t = t * t * (3f - 2f * t); return to * t + from * (1f - t); }
    public static float MoveTowards(float cur, float target, float maxDelta) => Abs(target - cur) <= maxDelta ? target : cur + Sign(target - cur) * maxDelta;
    public static float Repeat(float t, float length) => Clamp(t - Floor(t / length) * length, 0f, length);
    public static bool Approximately(float a, float b) => Abs(b - a) < Max(1e-6f * Max(Abs(a), Abs(b)), Epsilon * 8f);
    public static int RoundToInt(float f) => (int)Math.Round(f);
    public static int FloorToInt(float f) => (int)Math.Floor(f);
    public static int CeilToInt(float f) => (int)Math.Ceiling(f);
    public static float Round(float f) => MathF.Round(f); public static float Floor(float f) => MathF.Floor(f);
}

// Xorshift128 as in Unity; restoring a saved Random.State replays a sequence.
public static class Random {
    [Serializable] public struct State { internal uint a, b, c, d; }
    static State s = Seed(Environment.TickCount);
    static State Seed(int seed) { State n; n.a = (uint)seed; n.b = n.a * 1812433253u + 1; n.c = n.b * 1812433253u + 1; n.d = n.c * 1812433253u + 1; return n; }
    public static void InitState(int seed) => s = Seed(seed);
    public static State state { get => s; set => s = value; }
    static uint Next() { uint t = s.a ^ (s.a << 11); s.a = s.b; s.b = s.c; s.c = s.d; return s.d = s.d ^ (s.d >> 19) ^ t ^ (t >> 8); }
    public static float value => (Next() & 0x7FFFFF) / 8388607f;
    public static float Range(float min, float max) => min + (max - min) * value;
    public static int Range(int min, int max) => max > min ? min + (int)(Next() % (uint)(max - min)) : min;
    public static Vector2 insideUnitCircle { get { float a = value * 2f * Mathf.PI, r = MathF.Sqrt(value); return new(r * MathF.Cos(a), r * MathF.Sin(a)); } }
}
