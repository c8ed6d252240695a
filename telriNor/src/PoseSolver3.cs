/*
 * Sets solver epsilon squared to 0.001 and approximation factor to 0.1 before base initialization,
 * and ignores applied poses.
 */
using telriNor.CharacterAnimation;

public sealed class PoseSolver3 : PoseProcessorBase
{
    protected override void Initialize(CharacterModel model)
    {
        GeometricEpsilonSquared = 0.001;
        ApproximationFactor = 0.1f;
        base.Initialize(model);
    }

    public override void OnPoseApplied(Pose3D pose)
    {
    }
}
