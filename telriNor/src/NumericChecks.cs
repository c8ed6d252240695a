/*
 * Helpers that flag a Quaternion or Vector3 with any NaN component, and a quaternion whose length
 * falls below Epsilon.
 */
using Microsoft.Xna.Framework;

public sealed class NumericChecks
{
    public static readonly float Epsilon = 1e-07f;

    public static bool IsQuaternionNaN(Quaternion value)
    {
        if (float.IsNaN(value.X) || float.IsNaN(value.Y) || float.IsNaN(value.Z) || float.IsNaN(value.W))
            return true;
        return false;
    }

    /// <summary>
    /// Length is the Euclidean norm of all four components, so (0,0,0,1e-8) counts as degenerate.
    /// </summary>
    public static bool IsDegenerate(Quaternion value)
    {
        if (value.Length() < Epsilon)
            return true;
        return false;
    }

    public static bool IsVectorNaN(Vector3 value)
    {
        if (float.IsNaN(value.X) || float.IsNaN(value.Y) || float.IsNaN(value.Z))
            return true;
        return false;
    }
}
