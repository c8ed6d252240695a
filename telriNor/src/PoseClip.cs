internal struct PoseClip
{
  public Joint Joint;
  public int Index;
}
