/// <summary>
/// Current, previous and next rigid transforms, each a class reference that starts null.
/// </summary>
public sealed class PropFrame
{
  public RigidTransform Current;
  public RigidTransform Previous;
  public RigidTransform Next;
}
