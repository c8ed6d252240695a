// Stand-in for XNA Game Studio 3.1 (Microsoft.Xna.Framework), which no registry serves: the maths
// types, row-vector convention (translation in M41..M43), computed through System.Numerics.
using System;
using System.Globalization;
using System.Runtime.CompilerServices;
using N = System.Numerics;

namespace Microsoft.Xna.Framework
{
    static class Num
    {
        internal static N.Vector2 N(this Vector2 v) => Unsafe.As<Vector2, N.Vector2>(ref v);
        internal static N.Vector3 N(this Vector3 v) => Unsafe.As<Vector3, N.Vector3>(ref v);
        internal static N.Vector4 N(this Vector4 v) => Unsafe.As<Vector4, N.Vector4>(ref v);
        internal static N.Quaternion N(this Quaternion v) => Unsafe.As<Quaternion, N.Quaternion>(ref v);
        internal static N.Matrix4x4 N(this Matrix v) => Unsafe.As<Matrix, N.Matrix4x4>(ref v);
        internal static N.Plane N(this Plane v) => Unsafe.As<Plane, N.Plane>(ref v);
        internal static Vector2 X(this N.Vector2 v) => Unsafe.As<N.Vector2, Vector2>(ref v);
        internal static Vector3 X(this N.Vector3 v) => Unsafe.As<N.Vector3, Vector3>(ref v);
        internal static Vector4 X(this N.Vector4 v) => Unsafe.As<N.Vector4, Vector4>(ref v);
        internal static Quaternion X(this N.Quaternion v) => Unsafe.As<N.Quaternion, Quaternion>(ref v);
        internal static Matrix X(this N.Matrix4x4 v) => Unsafe.As<N.Matrix4x4, Matrix>(ref v);
        internal static Plane X(this N.Plane v) => Unsafe.As<N.Plane, Plane>(ref v);
    }

    [Serializable]
    public struct Vector2
    {
        public float X, Y;
        public Vector2(float x, float y) { X = x; Y = y; }
        public Vector2(float value) { X = Y = value; }
        public static Vector2 Zero => default;
        public static Vector2 One => new Vector2(1);
        public float Length() => this.N().Length();
        public float LengthSquared() => this.N().LengthSquared();
        public void Normalize() => this = N.Vector2.Normalize(this.N()).X();
        public static float Distance(Vector2 a, Vector2 b) => N.Vector2.Distance(a.N(), b.N());
        public static float Dot(Vector2 a, Vector2 b) => N.Vector2.Dot(a.N(), b.N());
        public static Vector2 Lerp(Vector2 a, Vector2 b, float t) => N.Vector2.Lerp(a.N(), b.N(), t).X();
        public static Vector2 operator +(Vector2 a, Vector2 b) => (a.N() + b.N()).X();
        public static Vector2 operator -(Vector2 a, Vector2 b) => (a.N() - b.N()).X();
        public static Vector2 operator *(Vector2 a, Vector2 b) => (a.N() * b.N()).X();
        public static Vector2 operator *(Vector2 a, float s) => (a.N() * s).X();
        public static Vector2 operator *(float s, Vector2 a) => (a.N() * s).X();
        public static Vector2 operator /(Vector2 a, float s) => (a.N() / s).X();
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1}}}", X, Y);
    }

    [Serializable]
    public struct Vector3
    {
        public float X, Y, Z;
        public Vector3(float x, float y, float z) { X = x; Y = y; Z = z; }
        public Vector3(float value) { X = Y = Z = value; }
        public Vector3(Vector2 xy, float z) { X = xy.X; Y = xy.Y; Z = z; }
        public static Vector3 Zero => default;
        public static Vector3 One => new Vector3(1);
        public static Vector3 UnitX => new Vector3(1, 0, 0);
        public static Vector3 UnitY => new Vector3(0, 1, 0);
        public static Vector3 UnitZ => new Vector3(0, 0, 1);
        public static Vector3 Up => UnitY;
        public static Vector3 Forward => new Vector3(0, 0, -1);
        public float Length() => this.N().Length();
        public float LengthSquared() => this.N().LengthSquared();
        public void Normalize() => this = Normalize(this);
        public static Vector3 Normalize(Vector3 v) => N.Vector3.Normalize(v.N()).X();
        public static Vector3 Cross(Vector3 a, Vector3 b) => N.Vector3.Cross(a.N(), b.N()).X();
        public static float Dot(Vector3 a, Vector3 b) => N.Vector3.Dot(a.N(), b.N());
        public static float DistanceSquared(Vector3 a, Vector3 b) => N.Vector3.DistanceSquared(a.N(), b.N());
        public static Vector3 Lerp(Vector3 a, Vector3 b, float t) => N.Vector3.Lerp(a.N(), b.N(), t).X();
        public static Vector3 Reflect(Vector3 v, Vector3 normal) => N.Vector3.Reflect(v.N(), normal.N()).X();
        public static Vector3 Transform(Vector3 v, Matrix m) => N.Vector3.Transform(v.N(), m.N()).X();
        public static Vector3 Transform(Vector3 v, Quaternion q) => N.Vector3.Transform(v.N(), q.N()).X();
        public static Vector3 TransformNormal(Vector3 v, Matrix m) => N.Vector3.TransformNormal(v.N(), m.N()).X();
        public static Vector3 operator +(Vector3 a, Vector3 b) => (a.N() + b.N()).X();
        public static Vector3 operator -(Vector3 a, Vector3 b) => (a.N() - b.N()).X();
        public static Vector3 operator -(Vector3 a) => (-a.N()).X();
        public static Vector3 operator *(Vector3 a, Vector3 b) => (a.N() * b.N()).X();
        public static Vector3 operator *(Vector3 a, float s) => (a.N() * s).X();
        public static Vector3 operator *(float s, Vector3 a) => (a.N() * s).X();
        public static Vector3 operator /(Vector3 a, Vector3 b) => (a.N() / b.N()).X();
        public static Vector3 operator /(Vector3 a, float s) => (a.N() / s).X();
        public static bool operator ==(Vector3 a, Vector3 b) => a.N() == b.N();
        public static bool operator !=(Vector3 a, Vector3 b) => a.N() != b.N();
        public override bool Equals(object o) => o is Vector3 v && this == v;
        public override int GetHashCode() => this.N().GetHashCode();
        public override string ToString() => string.Format(CultureInfo.CurrentCulture, "{{X:{0} Y:{1} Z:{2}}}", X, Y, Z);
    }

    [Serializable]
    public struct Vector4
    {
        public float X, Y, Z, W;
        public Vector4(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public Vector4(Vector3 xyz, float w) { X = xyz.X; Y = xyz.Y; Z = xyz.Z; W = w; }
        public Vector4(float value) { X = Y = Z = W = value; }
        public static Vector4 Zero => default;
        public static Vector4 operator +(Vector4 a, Vector4 b) => (a.N() + b.N()).X();
        public static Vector4 operator -(Vector4 a, Vector4 b) => (a.N() - b.N()).X();
        public static Vector4 operator /(Vector4 a, float s) => (a.N() / s).X();
        public static bool operator ==(Vector4 a, Vector4 b) => a.N() == b.N();
        public static bool operator !=(Vector4 a, Vector4 b) => a.N() != b.N();
        public override bool Equals(object o) => o is Vector4 v && this == v;
        public override int GetHashCode() => this.N().GetHashCode();
    }

    [Serializable]
    public struct Quaternion
    {
        public float X, Y, Z, W;
        public Quaternion(float x, float y, float z, float w) { X = x; Y = y; Z = z; W = w; }
        public static Quaternion Identity => new Quaternion(0, 0, 0, 1);
        public float Length() => this.N().Length();
        public void Normalize() => this = Normalize(this);
        public static Quaternion Normalize(Quaternion q) => N.Quaternion.Normalize(q.N()).X();
        public static Quaternion CreateFromAxisAngle(Vector3 axis, float angle) => N.Quaternion.CreateFromAxisAngle(axis.N(), angle).X();
        public static void CreateFromAxisAngle(Vector3 axis, float angle, out Quaternion result) => result = CreateFromAxisAngle(axis, angle);
        public static Quaternion CreateFromYawPitchRoll(float yaw, float pitch, float roll) => N.Quaternion.CreateFromYawPitchRoll(yaw, pitch, roll).X();
        public static Quaternion CreateFromRotationMatrix(Matrix m) => N.Quaternion.CreateFromRotationMatrix(m.N()).X();
        public static Quaternion Inverse(Quaternion q) => N.Quaternion.Inverse(q.N()).X();
        public static Quaternion Slerp(Quaternion a, Quaternion b, float t) => N.Quaternion.Slerp(a.N(), b.N(), t).X();
        public static void Multiply(ref Quaternion a, ref Quaternion b, out Quaternion result) => result = a * b;
        public static Quaternion operator *(Quaternion a, Quaternion b) => (a.N() * b.N()).X();
        public static Quaternion operator -(Quaternion a) => (-a.N()).X();
    }

    [Serializable]
    public struct Matrix
    {
        public float M11, M12, M13, M14, M21, M22, M23, M24, M31, M32, M33, M34, M41, M42, M43, M44;
        public Matrix(float m11, float m12, float m13, float m14, float m21, float m22, float m23, float m24,
            float m31, float m32, float m33, float m34, float m41, float m42, float m43, float m44)
        {
            M11 = m11; M12 = m12; M13 = m13; M14 = m14; M21 = m21; M22 = m22; M23 = m23; M24 = m24;
            M31 = m31; M32 = m32; M33 = m33; M34 = m34; M41 = m41; M42 = m42; M43 = m43; M44 = m44;
        }
        public static Matrix Identity => N.Matrix4x4.Identity.X();
        public Vector3 Translation
        {
            get => new Vector3(M41, M42, M43);
            set { M41 = value.X; M42 = value.Y; M43 = value.Z; }
        }
        public static Matrix CreateTranslation(Vector3 v) => N.Matrix4x4.CreateTranslation(v.N()).X();
        public static Matrix CreateTranslation(float x, float y, float z) => N.Matrix4x4.CreateTranslation(x, y, z).X();
        public static Matrix CreateScale(float s) => N.Matrix4x4.CreateScale(s).X();
        public static Matrix CreateScale(float x, float y, float z) => N.Matrix4x4.CreateScale(x, y, z).X();
        public static Matrix CreateScale(Vector3 s) => N.Matrix4x4.CreateScale(s.N()).X();
        public static Matrix CreateRotationX(float radians) => N.Matrix4x4.CreateRotationX(radians).X();
        public static Matrix CreateRotationY(float radians) => N.Matrix4x4.CreateRotationY(radians).X();
        public static Matrix CreateRotationZ(float radians) => N.Matrix4x4.CreateRotationZ(radians).X();
        public static Matrix CreateFromQuaternion(Quaternion q) => N.Matrix4x4.CreateFromQuaternion(q.N()).X();
        public static void CreateFromQuaternion(ref Quaternion q, out Matrix result) => result = CreateFromQuaternion(q);
        public static Matrix CreateLookAt(Vector3 eye, Vector3 target, Vector3 up) => N.Matrix4x4.CreateLookAt(eye.N(), target.N(), up.N()).X();
        public static Matrix CreatePerspectiveFieldOfView(float fov, float aspect, float near, float far) => N.Matrix4x4.CreatePerspectiveFieldOfView(fov, aspect, near, far).X();
        public static Matrix Invert(Matrix m)
        {
            N.Matrix4x4.Invert(m.N(), out N.Matrix4x4 r);
            return r.X();
        }
        public static Matrix Transpose(Matrix m) => N.Matrix4x4.Transpose(m.N()).X();
        public static void Multiply(ref Matrix a, ref Matrix b, out Matrix result) => result = a * b;
        public bool Decompose(out Vector3 scale, out Quaternion rotation, out Vector3 translation)
        {
            bool ok = N.Matrix4x4.Decompose(this.N(), out N.Vector3 s, out N.Quaternion r, out N.Vector3 t);
            scale = s.X(); rotation = r.X(); translation = t.X();
            return ok;
        }
        public static Matrix operator +(Matrix a, Matrix b) => (a.N() + b.N()).X();
        public static Matrix operator *(Matrix a, Matrix b) => (a.N() * b.N()).X();
        public static Matrix operator *(Matrix a, float s) => (a.N() * s).X();
        public static Matrix operator *(float s, Matrix a) => (a.N() * s).X();
        public static Matrix operator /(Matrix a, float s) => (a.N() * (1 / s)).X();
        public static bool operator ==(Matrix a, Matrix b) => a.N() == b.N();
        public static bool operator !=(Matrix a, Matrix b) => a.N() != b.N();
        public override bool Equals(object o) => o is Matrix v && this == v;
        public override int GetHashCode() => this.N().GetHashCode();
    }

    [Serializable]
    public struct Plane
    {
        public Vector3 Normal;
        public float D;
        public Plane(Vector3 normal, float d) { Normal = normal; D = d; }
        public Plane(Vector3 a, Vector3 b, Vector3 c) => this = N.Plane.CreateFromVertices(a.N(), b.N(), c.N()).X();
        public static Plane Transform(Plane p, Matrix m) => N.Plane.Transform(p.N(), m.N()).X();
        public static Plane Transform(Plane p, Quaternion q) => N.Plane.Transform(p.N(), q.N()).X();
    }

    [Serializable]
    public struct Ray
    {
        public Vector3 Position, Direction;
        public Ray(Vector3 position, Vector3 direction) { Position = position; Direction = direction; }
        public float? Intersects(Plane p)
        {
            float d = Vector3.Dot(p.Normal, Direction);
            if (Math.Abs(d) < 1e-5f)
                return null;
            float t = -(Vector3.Dot(p.Normal, Position) + p.D) / d;
            return t < 0 ? null : t;
        }
    }

    [Serializable]
    public struct BoundingSphere
    {
        public Vector3 Center;
        public float Radius;
        public BoundingSphere(Vector3 center, float radius) { Center = center; Radius = radius; }
        public static BoundingSphere CreateMerged(BoundingSphere a, BoundingSphere b)
        {
            Vector3 d = b.Center - a.Center;
            float len = d.Length();
            if (len + b.Radius <= a.Radius)
                return a;
            if (len + a.Radius <= b.Radius)
                return b;
            float r = (len + a.Radius + b.Radius) / 2;
            return new BoundingSphere(a.Center + d * ((r - a.Radius) / len), r);
        }
    }

    [Serializable]
    public struct BoundingBox
    {
        public Vector3 Min, Max;
    }

    [Serializable]
    public struct Rectangle
    {
        public int X, Y, Width, Height;
        public Rectangle(int x, int y, int width, int height) { X = x; Y = y; Width = width; Height = height; }
        public int Left => X;
        public int Top => Y;
        public int Right => X + Width;
        public int Bottom => Y + Height;
    }

    public static class MathHelper
    {
        public const float Pi = MathF.PI, TwoPi = 2 * MathF.PI, PiOver2 = MathF.PI / 2, PiOver4 = MathF.PI / 4;
        public static float ToRadians(float degrees) => degrees * (Pi / 180);
        public static float ToDegrees(float radians) => radians * (180 / Pi);
        public static float Clamp(float value, float min, float max) => value > max ? max : value < min ? min : value;
    }
}
