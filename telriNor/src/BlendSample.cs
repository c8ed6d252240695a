/// <summary>
/// Holds a float weight together with start and end keyframes.
/// </summary>
public struct BlendSample
{
  public float Weight;
  public Keyframe Start;
  public Keyframe End;
}
