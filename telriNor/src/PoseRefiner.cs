using telriNor;
using telriNor.CharacterAnimation;

public sealed class PoseRefiner : PoseProcessorBase
{
    public override int Order()
    {
        return 250;
    }

    protected override void Initialize(CharacterModel model)
    {
        // A squared tolerance of 0.0001 corresponds to a distance of 0.01.
        GeometricEpsilonSquared = 0.0001;
        ApproximationFactor = 0.005f;
        base.Initialize(model);
    }

    public override void OnPoseApplied(Pose3D pose)
    {
        // Preparation and both passes run in this order on the same pose object.
        AlignFeet(pose);
        AlignToes(pose);
        ResetHands(pose);
    }
}
