using Microsoft.Xna.Framework;

/// <summary>
/// The default value has Time, Value and Blend all zero.
/// </summary>
public struct Keyframe
{
  public float Time;
  public Vector2 Value;
  public float Blend;
}
