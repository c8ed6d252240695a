using telriNor.CharacterAnimation;

public sealed class PoseSolver3 : PoseProcessorBase
{
    protected override void Configure(CharacterModel model)
    {
        // Set before base.Configure so the base reads these values.
        gle = 0.001;
        glf = 0.1f;
        base.Configure(model);
    }

    public override void Update(Pose3D pose)
    {
    }
}
