/*
 * Smooths per-frame rotation and position tracks. Rotations are normalized and sign-aligned in
 * place, then turned into rotation vectors between neighbours, and each frame is passed to the
 * abstract SmoothRotationAt. Positions go directly to SmoothPositionAt. Frames too close to an end
 * for the filter are copied from the nearest filtered frame, and the Extend and Trim helpers add
 * mirrored padding at both ends of a track and remove it again.
 */
using System;
using Microsoft.Xna.Framework;

/// <summary>
/// Smooths sequences of rotations and positions; derived types supply the per-frame filter.
/// </summary>
public abstract class SplineSmoother
{
    protected abstract Quaternion SmoothRotationAt(int index, Quaternion rotation, Vector3[] rotationVectors);

    protected abstract Vector3 SmoothPositionAt(int index, Vector3[] positions);

    /// <summary>
    /// Angles here are measured as the length of ToRotationVector, which is half the turning angle,
    /// so these fields hold π/2, π/4 and π/8. For example, π about X gives the quaternion
    /// (1,0,0,0), and with w=0 acos yields π/2 for both signs.
    /// </summary>
    public static readonly float Pi = GetShortestRotationAngle(MathHelper.Pi);
    public static readonly float HalfPi = GetShortestRotationAngle(MathHelper.PiOver2);
    public static readonly float QuarterPi = GetShortestRotationAngle(MathHelper.PiOver4);

    public Quaternion[] SmoothRotations(Quaternion[] rotations)
    {
        // Both steps change the caller's array in place, so the input comes back normalized and
        // sign-flipped.
        NormalizeRotations(rotations);
        AlignHemispheres(rotations);

        Vector3[] rotationVectors = new Vector3[rotations.Length];
        for (int i = 0; i < rotations.Length - 1; i++)
            rotationVectors[i] = GetRelativeRotationVector(rotations[i], rotations[i + 1]);
        // The last frame has no successor and reuses the previous vector. At least two rotations
        // are needed, or index Length-2 is out of range.
        rotationVectors[rotations.Length - 1] = rotationVectors[rotations.Length - 2];

        Quaternion[] smoothed = new Quaternion[rotations.Length];
        // Only frames 2 to Length-2 are filtered. For six rotations that is frames 2, 3 and 4,
        // after which frames 0 and 1 copy frame 2 and frame 5 copies frame 4.
        for (int i = 2; i < rotations.Length - 1; i++)
            smoothed[i] = SmoothRotationAt(i, rotations[i], rotationVectors);

        smoothed[0] = smoothed[2];
        smoothed[1] = smoothed[2];
        smoothed[rotations.Length - 1] = smoothed[rotations.Length - 2];
        return smoothed;
    }

    /// <summary>
    /// Pads both ends by count rotations that repeat the neighbouring steps in mirrored order, so
    /// the inverse of the first step lands just before rotations[0]. It needs at least count+1
    /// rotations. The position version shows the pattern: [0,1,3] with count 2 becomes
    /// [-3,-1,0,1,3,5,6].
    /// </summary>
    public static Quaternion[] ExtendRotations(Quaternion[] rotations, int count)
    {
        Quaternion[] extended = new Quaternion[rotations.Length + count * 2];

        Quaternion current = rotations[0];
        for (int i = 0; i < count; i++)
        {
            Quaternion delta = rotations[i + 1] * Quaternion.Inverse(rotations[i]);
            current = Quaternion.Inverse(delta) * current;
            extended[count - 1 - i] = current;
        }

        for (int i = 0; i < rotations.Length; i++)
            extended[count + i] = rotations[i];

        current = rotations[rotations.Length - 1];
        for (int i = 0; i < count; i++)
        {
            int target = count + rotations.Length + i;
            int source = rotations.Length - 1 - i;
            Quaternion delta = rotations[source] * Quaternion.Inverse(rotations[source - 1]);
            current = delta * current;
            extended[target] = current;
        }

        return extended;
    }

    /// <summary>
    /// Drops count items from each end, which undoes ExtendRotations called with the same count. A
    /// Length below 2*count makes the array size negative.
    /// </summary>
    public static Quaternion[] TrimRotations(Quaternion[] rotations, int count)
    {
        Quaternion[] trimmed = new Quaternion[rotations.Length - count * 2];
        for (int i = 0; i < trimmed.Length; i++)
            trimmed[i] = rotations[count + i];
        return trimmed;
    }

    public static float GetRotationAngle(float angle)
    {
        Quaternion rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, angle);
        rotation.Normalize();
        return GetAngleBetween(Quaternion.Identity, rotation);
    }

    public static float GetShortestRotationAngle(float angle)
    {
        Quaternion rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitX, angle);
        rotation.Normalize();
        return GetShortestAngleBetween(Quaternion.Identity, rotation);
    }

    public static float GetAngleBetween(Quaternion from, Quaternion to)
    {
        return ToRotationVector(Quaternion.Inverse(from) * to).Length();
    }

    public static float GetSquaredAngleBetween(Quaternion from, Quaternion to)
    {
        return ToRotationVector(Quaternion.Inverse(from) * to).LengthSquared();
    }

    /// <summary>
    /// q and -q describe the same rotation, so also comparing against -from picks whichever sign
    /// gives the smaller measure.
    /// </summary>
    public static float GetShortestAngleBetween(Quaternion from, Quaternion to)
    {
        float direct = GetAngleBetween(from, to);
        float opposite = GetAngleBetween(-from, to);
        return Math.Min(direct, opposite);
    }

    public static float GetShortestSquaredAngleBetween(Quaternion from, Quaternion to)
    {
        float direct = GetSquaredAngleBetween(from, to);
        float opposite = GetSquaredAngleBetween(-from, to);
        return Math.Min(direct, opposite);
    }

    public static bool AreEquivalent(Quaternion first, Quaternion second)
    {
        // The tolerance applies to the half-angle measure, so 1e-05 corresponds to about 2e-05
        // radians of actual turn.
        double tolerance = 1e-05;
        float angle = GetShortestAngleBetween(first, second);
        if (angle > tolerance)
            return false;
        return true;
    }

    private void NormalizeRotations(Quaternion[] rotations)
    {
        for (int i = 0; i < rotations.Length; i++)
            rotations[i].Normalize();
    }

    private void AlignHemispheres(Quaternion[] rotations)
    {
        // Each rotation is flipped to the sign nearer its already aligned predecessor. The chain
        // starts from element 0, which keeps neighbouring rotation vectors short.
        for (int i = 1; i < rotations.Length; i++)
        {
            double direct = GetAngleBetween(rotations[i - 1], rotations[i]);
            double flipped = GetAngleBetween(rotations[i - 1], -rotations[i]);
            if (flipped < direct)
                rotations[i] = -rotations[i];
        }
    }

    protected static Quaternion ToQuaternion(Vector3 rotationVector)
    {
        float angle = rotationVector.Length();
        if (angle < 1e-06f)
            return Quaternion.Identity;

        // This is the inverse of ToRotationVector: the vector's length is used as the half-angle
        // for sin and cos. Below 1e-06 it returns identity, so it never divides by a near-zero
        // length.
        Vector3 axis = (float)Math.Sin(angle) * rotationVector / angle;
        return new Quaternion(axis.X, axis.Y, axis.Z, (float)Math.Cos(angle));
    }

    protected static Vector3 GetRelativeRotationVector(Quaternion from, Quaternion to)
    {
        return ToRotationVector(Quaternion.Inverse(from) * to);
    }

    protected static Vector3 ToRotationVector(Quaternion rotation)
    {
        // Clamping keeps acos defined when rounding pushes w past ±1. Near a zero angle the sine
        // division is skipped and a zero vector is returned.
        float w = MathHelper.Clamp(rotation.W, -1f, 1f);
        float angle = (float)Math.Acos(w);
        if (angle < 1e-06f)
            return new Vector3(0f, 0f, 0f);

        return new Vector3(rotation.X, rotation.Y, rotation.Z) * angle / (float)Math.Sin(angle);
    }

    public Vector3[] SmoothPositions(Vector3[] positions)
    {
        Vector3[] smoothed = new Vector3[positions.Length];
        // Positions keep two unfiltered frames at each end. For seven positions, frames 2 to 4 are
        // filtered, frames 0 and 1 copy frame 2, and frames 5 and 6 copy frame 4.
        for (int i = 2; i < positions.Length - 2; i++)
            smoothed[i] = SmoothPositionAt(i, positions);

        smoothed[0] = smoothed[2];
        smoothed[1] = smoothed[2];
        smoothed[positions.Length - 1] = smoothed[positions.Length - 3];
        smoothed[positions.Length - 2] = smoothed[positions.Length - 3];
        return smoothed;
    }

    public static Vector3[] ExtendPositions(Vector3[] positions, int count)
    {
        Vector3[] extended = new Vector3[positions.Length + count * 2];

        Vector3 current = positions[0];
        for (int i = 0; i < count; i++)
        {
            Vector3 delta = positions[i + 1] - positions[i];
            current -= delta;
            extended[count - 1 - i] = current;
        }

        for (int i = 0; i < positions.Length; i++)
            extended[count + i] = positions[i];

        current = positions[positions.Length - 1];
        for (int i = 0; i < count; i++)
        {
            int target = count + positions.Length + i;
            int source = positions.Length - 1 - i;
            Vector3 delta = positions[source] - positions[source - 1];
            current += delta;
            extended[target] = current;
        }

        return extended;
    }

    public static Vector3[] TrimPositions(Vector3[] positions, int count)
    {
        Vector3[] trimmed = new Vector3[positions.Length - count * 2];
        for (int i = 0; i < trimmed.Length; i++)
            trimmed[i] = positions[count + i];
        return trimmed;
    }
}
