/*
 * Mutable pairing of a 2D offset with a four-component tint.
 */
using Microsoft.Xna.Framework;

public sealed class PointSample
{
  public Vector2 Offset;
  public Vector4 Tint;
}
