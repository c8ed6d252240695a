/// <summary>
/// Pose filter variant whose iteration limit is fixed at 100.
/// </summary>
public sealed class LimitProvider : DefaultPoseFilter
{
    public override int MaxIterations()
    {
        return 100;
    }
}
