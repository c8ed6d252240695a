/*
 * Configures the pose solver with fixed settings: 128 samples, at most 100 iterations, a 0.003
 * position tolerance and 0.01 limb radii. Poses pass through unchanged.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

public class DefaultPoseFilter : SolverConfig
{
    public override int GetSampleCount()
    {
        return 128;
    }

    public override int MaxIterations()
    {
        return 100;
    }

    protected override void Initialize(CharacterModel model)
    {
        positionTolerance = 0.003f;
        RootWeight = 1f;
        // positionTolerance and RootWeight are set before base.Initialize runs, so it sees them.
        // The radii and twist limit are set after it, so they replace anything it assigns.
        base.Initialize(model);

        armRadius = 0.01f;
        legRadius = 0.01f;
        twistLimit = MathHelper.ToRadians(1f);
    }

    public override Pose3D TransformPose(Pose3D q)
    {
        return q;
    }
}
