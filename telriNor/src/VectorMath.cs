using System;
using Microsoft.Xna.Framework;

/// <summary>
/// Angle and rotation helpers for 2D and 3D vectors.
/// </summary>
public sealed class VectorMath
{
    /// <summary>
    /// Vectors shorter than this are treated as zero length, and their angles and rotations come
    /// back as zero or identity.
    /// </summary>
    public static readonly float Epsilon = 0.0001f;
    /// <summary>
    /// This is 0.1 degrees in radians, about 0.001745, used to detect vectors that point in nearly
    /// opposite directions.
    /// </summary>
    public static readonly float AngleTolerance = MathHelper.ToRadians(0.1f);

    /// <summary>
    /// The signed angle between two 2D vectors, in degrees.
    /// </summary>
    public static float AngleBetweenDegrees2D(Vector2 from, Vector2 to)
    {
        return MathHelper.ToDegrees(SignedAngleBetween2D(from, to));
    }

    /// <summary>
    /// The signed angle between two 2D vectors, in radians within [-Pi, Pi].
    /// </summary>
    public static float SignedAngleBetween2D(Vector2 from, Vector2 to)
    {
        if (from.Length() < Epsilon)
            return 0f;
        if (to.Length() < Epsilon)
            return 0f;

        float fromAngle = GetAngle2D(from);
        float toAngle = GetAngle2D(to);
        // Two atan2 results differ by less than 2π, so one wrap brings the difference into [-π,
        // π]. For example, 170° to -170° gives -340°, which wraps to +20°.
        float angle = toAngle - fromAngle;
        if (angle > MathHelper.Pi)
            angle -= MathHelper.TwoPi;
        if (angle < -MathHelper.Pi)
            angle += MathHelper.TwoPi;
        return angle;
    }

    private static float GetAngle2D(Vector2 vector)
    {
        vector.Normalize();
        float angle = (float)Math.Atan2(vector.Y, vector.X);
        if (angle > MathHelper.Pi)
            angle -= MathHelper.TwoPi;
        if (angle < -MathHelper.Pi)
            angle += MathHelper.TwoPi;
        return angle;
    }

    /// <summary>
    /// The angle between two 3D vectors, in degrees.
    /// </summary>
    public static float AngleBetweenDegrees3D(Vector3 from, Vector3 to)
    {
        return MathHelper.ToDegrees(AngleBetween3D(from, to));
    }

    /// <summary>
    /// The angle between two 3D vectors, in radians.
    /// </summary>
    public static float AngleBetween3D(Vector3 from, Vector3 to)
    {
        if (from.Length() < Epsilon)
            return 0f;
        if (to.Length() < Epsilon)
            return 0f;

        from.Normalize();
        to.Normalize();
        Vector3 difference = from - to;
        // Nearly identical directions return 0 before Acos is reached.
        if (difference.Length() < Epsilon)
            return 0f;

        float dot = Vector3.Dot(from, to);
        // Rounding can push the dot product of unit vectors just past ±1, where Acos returns NaN.
        if (dot > 1f)
            dot = 1f;
        if (dot < -1f)
            dot = -1f;
        return (float)Math.Acos(dot);
    }

    /// <summary>
    /// The angle between two 3D vectors, signed by the direction of their cross product along the given axis.
    /// </summary>
    public static float SignedAngleAroundAxis(Vector3 from, Vector3 to, Vector3 axis)
    {
        if (from.Length() < Epsilon)
            return 0f;
        if (to.Length() < Epsilon)
            return 0f;

        from.Normalize();
        to.Normalize();
        Vector3 difference = from - to;
        if (difference.Length() < Epsilon)
            return 0f;

        Vector3 cross = Vector3.Cross(from, to);
        float sine = cross.Length();
        float cosine = Vector3.Dot(from, to);
        // Atan2 of the sine and cosine gives an angle in [0, π] that stays accurate near 0 and π,
        // where Acos loses precision.
        float angle = (float)Math.Atan2(sine, cosine);
        // The result is positive only when the cross product points along the axis. Opposite
        // vectors have a zero cross product, so they come back as -π.
        if (Vector3.Dot(cross, axis) > 0f)
            return angle;
        return -angle;
    }

    /// <summary>
    /// The rotation that turns one direction into another.
    /// </summary>
    public static Quaternion RotationBetween(Vector3 from, Vector3 to)
    {
        if (from.Length() < Epsilon)
            return Quaternion.Identity;
        if (to.Length() < Epsilon)
            return Quaternion.Identity;

        from.Normalize();
        to.Normalize();
        Vector3 difference = from - to;
        if (difference.Length() < Epsilon)
            return Quaternion.Identity;

        Vector3 cross = Vector3.Cross(from, to);
        float dot = Vector3.Dot(from, to);
        float angle = (float)Math.Acos(MathHelper.Clamp(dot, -1f, 1f));
        // For unit vectors, (cross, 1 + dot) is twice the half-angle quaternion, so normalizing it
        // gives the rotation. For example, X to Y gives (0,0,1,1), which is 90° about Z.
        Quaternion rotation = new Quaternion(cross.X, cross.Y, cross.Z, 1f + dot);
        // Near 180° both the cross product and 1 + dot go to zero, so the code uses a half-turn
        // about an axis perpendicular to from.
        if (Math.Abs(Math.Abs(angle) - MathHelper.Pi) < AngleTolerance)
        {
            Vector3 axis = Vector3.Cross(from, Vector3.UnitX);
            // When from lies along X, its cross product with X is zero, so Y is used as the axis
            // instead.
            if (Math.Abs(Math.Abs(from.X) - 1f) < Epsilon)
                axis = Vector3.UnitY;
            rotation = Quaternion.CreateFromAxisAngle(axis, MathHelper.Pi);
        }
        // Normalizing here also fixes the non-unit axis handed to CreateFromAxisAngle.
        rotation.Normalize();
        return rotation;
    }

    /// <summary>
    /// The rotation that turns one vector into another, without normalizing the inputs.
    /// </summary>
    public static Quaternion RotationFromTo(Vector3 from, Vector3 to)
    {
        Vector3 difference = from - to;
        // Equality is tested per component here rather than by length.
        if (Math.Abs(difference.X) < Epsilon && Math.Abs(difference.Y) < Epsilon && Math.Abs(difference.Z) < Epsilon)
            return Quaternion.Identity;

        Vector3 cross = Vector3.Cross(from, to);
        float dot = Vector3.Dot(from, to);
        Quaternion rotation = new Quaternion(cross.X, cross.Y, cross.Z, 1f + dot);
        float angle = (float)Math.Acos(MathHelper.Clamp(dot, -1f, 1f));
        if (Math.Abs(Math.Abs(angle) - MathHelper.Pi) < AngleTolerance)
        {
            Vector3 axis = Vector3.Cross(from, Vector3.UnitX);
            if (Math.Abs(Math.Abs(from.X) - 1f) < Epsilon)
                axis = Vector3.UnitY;
            rotation = Quaternion.CreateFromAxisAngle(axis, MathHelper.Pi);
        }
        rotation.Normalize();
        return rotation;
    }

    /// <summary>
    /// The rotation matrix that turns one direction into another.
    /// </summary>
    public static Matrix RotationMatrixBetween(Vector3 from, Vector3 to)
    {
        return Matrix.CreateFromQuaternion(RotationBetween(from, to));
    }
}
