/// <summary>
/// Parameters are the tracker's axes plus two per solved bone, N+16 for eight bones; applying them
/// aligns the chest, then positions bones using Radians.
/// </summary>
public sealed class SimpleCostTerm : PoseConstraint
{
    public override int GetParameterCount()
    {
        return ((Source.GetAxisCount() + (Bones.Length * 2)));
    }

    protected override void Initialize(CharacterModel model)
    {
        base.Initialize(model);
    }

    public override void ApplyParameters(double[] parameters, AnimationFrame frame)
    {
        base.ApplyParameters(parameters, frame);

        AlignChest(frame);

        ApplyPositions(parameters, frame, Radians);
    }
}
