/// <summary>
/// An internal value type that pairs a Joint value with an integer rank.
/// </summary>
internal struct PoseClip
{
  public Joint Kind;
  public int Rank;
}
