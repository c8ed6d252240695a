using Microsoft.Xna.Framework;

/// <summary>
/// The default value has Orientation, Coordinate and Blend all zero.
/// </summary>
public struct Keyframe
{
  public float Orientation;
  public Vector2 Coordinate;
  public float Blend;
}
