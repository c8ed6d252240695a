/// <summary>
/// Parameters are the tracker's axes plus three per solved bone, N+24 for eight bones; applying
/// them aligns the chest, rotates bones by Radians, then adjusts limb rotations.
/// </summary>
public sealed class WeightedCostTerm : PoseConstraint
{
    public override int GetParameterCount()
    {
        return Source.GetAxisCount() + (Bones.Length * 3);
    }

    protected override void Initialize(CharacterModel model)
    {
        base.Initialize(model);
    }

    public override void ApplyParameters(double[] parameters, AnimationFrame frame)
    {
        base.ApplyParameters(parameters, frame);

        AlignChest(frame);

        ApplyRotations(parameters, frame, Radians);

        ApplyLimbRotations(frame.pose);
    }
}
