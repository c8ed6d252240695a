using Microsoft.Xna.Framework;

/// <summary>
/// Base of the marker line builders: maps normalised [0, 1] image coordinates, y down, to clip
/// space, y up.
/// </summary>
public abstract class MarkerMeshBuilder
{
    protected static Vector2 ToClipSpace(Vector2 point)
    {
        return new Vector2(2f * point.X - 1f, 1f - 2f * point.Y);
    }
}
