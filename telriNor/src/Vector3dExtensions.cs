/*
 * Converts a Vector3d into an XNA Vector3 by casting each component to float.
 */
using calnoTro;
using Microsoft.Xna.Framework;

internal static class Vector3dExtensions {
    public static Vector3 ToXnaVector3(this Vector3d value) {
        return new Vector3((float)value.X, (float)value.Y, (float)value.Z);
    }
}
