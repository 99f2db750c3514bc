// Stand-in for the Godot 3 engine's C# API (not the engine): vectors, bases, quaternions, transforms,
// colours, Mathf and RandomNumberGenerator. Rotations hand on to System.Numerics.
using System;
using N = System.Numerics;

namespace Godot
{
    public struct Vector3
    {
        public float x, y, z;

        public Vector3(float x, float y, float z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        public static Vector3 Zero => new Vector3(0, 0, 0);
        public static Vector3 Up => new Vector3(0, 1, 0);
        public static Vector3 Down => new Vector3(0, -1, 0);
        public static Vector3 Forward => new Vector3(0, 0, -1);

        public float Length() => Mathf.Sqrt(LengthSquared());
        public float LengthSquared() => Dot(this);
        public Vector3 Normalized() => LengthSquared() == 0 ? this : this / Length();
        public float Dot(Vector3 b) => x * b.x + y * b.y + z * b.z;
        public Vector3 Cross(Vector3 b) => new Vector3(y * b.z - z * b.y, z * b.x - x * b.z, x * b.y - y * b.x);

        public static Vector3 operator +(Vector3 a, Vector3 b) => new Vector3(a.x + b.x, a.y + b.y, a.z + b.z);
        public static Vector3 operator -(Vector3 a, Vector3 b) => new Vector3(a.x - b.x, a.y - b.y, a.z - b.z);
        public static Vector3 operator -(Vector3 a) => new Vector3(-a.x, -a.y, -a.z);
        public static Vector3 operator *(Vector3 a, float s) => new Vector3(a.x * s, a.y * s, a.z * s);
        public static Vector3 operator *(float s, Vector3 a) => a * s;
        public static Vector3 operator /(Vector3 a, float s) => new Vector3(a.x / s, a.y / s, a.z / s);

        internal N.Vector3 Numerics => new N.Vector3(x, y, z);
        internal static Vector3 From(N.Vector3 v) => new Vector3(v.X, v.Y, v.Z);
    }

    // Columns x, y and z are the images of the local axes.
    public struct Basis
    {
        public Vector3 x, y, z;

        public Basis(Vector3 x, Vector3 y, Vector3 z)
        {
            this.x = x;
            this.y = y;
            this.z = z;
        }

        internal Basis(N.Quaternion q)
        {
            var m = N.Matrix4x4.CreateFromQuaternion(q);
            x = new Vector3(m.M11, m.M12, m.M13);
            y = new Vector3(m.M21, m.M22, m.M23);
            z = new Vector3(m.M31, m.M32, m.M33);
        }

        public static Basis Identity => new Basis(new Vector3(1, 0, 0), new Vector3(0, 1, 0), new Vector3(0, 0, 1));

        public Vector3 Xform(Vector3 v) => x * v.x + y * v.y + z * v.z;
        public Vector3 XformInv(Vector3 v) => new Vector3(x.Dot(v), y.Dot(v), z.Dot(v));
        public static Basis operator *(Basis a, Basis b) => new Basis(a.Xform(b.x), a.Xform(b.y), a.Xform(b.z));

        public Quat RotationQuat() => new Quat(N.Quaternion.Normalize(N.Quaternion.CreateFromRotationMatrix(
            new N.Matrix4x4(x.x, x.y, x.z, 0, y.x, y.y, y.z, 0, z.x, z.y, z.z, 0, 0, 0, 0, 1))));

        // Euler angles in YXZ order: the basis is Ry * Rx * Rz.
        internal Vector3 GetEuler()
        {
            float sx = -z.y;
            if (MathF.Abs(sx) > 0.99999f) return new Vector3(MathF.Asin(Math.Clamp(sx, -1, 1)), MathF.Atan2(-x.z, x.x), 0);
            return new Vector3(MathF.Asin(sx), MathF.Atan2(z.x, z.z), MathF.Atan2(x.y, y.y));
        }
    }

    public struct Quat
    {
        internal N.Quaternion Q;

        internal Quat(N.Quaternion q) { Q = q; }

        // Euler angles in YXZ order, as Godot takes them.
        public Quat(Vector3 euler) { Q = N.Quaternion.CreateFromYawPitchRoll(euler.y, euler.x, euler.z); }

        public Vector3 Xform(Vector3 v) => Vector3.From(N.Vector3.Transform(v.Numerics, Q));
    }

    public struct Transform
    {
        public Basis basis;
        public Vector3 origin;

        public Transform(Basis basis, Vector3 origin)
        {
            this.basis = basis;
            this.origin = origin;
        }

        public static Transform Identity => new Transform(Basis.Identity, Vector3.Zero);

        public Vector3 Xform(Vector3 v) => basis.Xform(v) + origin;
        public Vector3 XformInv(Vector3 v) => basis.XformInv(v - origin);
        public static Transform operator *(Transform a, Transform b) => new Transform(a.basis * b.basis, a.Xform(b.origin));
    }

    public struct Color
    {
        public float r, g, b, a;

        /// <summary>
        /// Alpha must be given here, while Godot 3's Color takes it as an optional fourth argument
        /// that defaults to 1.
        /// </summary>
        public Color(float r, float g, float b, float a)
        {
            this.r = r;
            this.g = g;
            this.b = b;
            this.a = a;
        }
    }

    public static class Mathf
    {
        public const float Pi = MathF.PI;
        public const float Tau = 2 * MathF.PI;
        public const float Inf = float.PositiveInfinity;

        public static float Abs(float s) => MathF.Abs(s);
        public static float Round(float s) => MathF.Round(s);
        public static float Sqrt(float s) => MathF.Sqrt(s);
        public static float Max(float a, float b) => MathF.Max(a, b);
        /// <summary>
        /// Math.Clamp throws ArgumentException when min exceeds max, unlike Godot's Mathf.Clamp,
        /// which only compares and never throws.
        /// </summary>
        public static float Clamp(float value, float min, float max) => Math.Clamp(value, min, max);
    }

    public class RandomNumberGenerator : Reference
    {
        readonly Random random = new Random();

        public float RandfRange(float from, float to) => from + (float)random.NextDouble() * (to - from);
    }
}
