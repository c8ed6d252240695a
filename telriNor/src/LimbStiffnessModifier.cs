/// <summary>
/// Adds eight limb bones (both shoulders, forearms, thighs and shins) to Source, passing
/// AngleDegrees for all three angle arguments of each, and when parameters are applied it runs the
/// base mapping first, then aligns the chest, then applies the limb rotations to the frame's pose.
/// </summary>
public sealed class LimbStiffnessModifier : PoseConstraint
{
    protected override void Initialize(CharacterModel model)
    {
        base.Initialize(model);
        Source.AddBone(model.Character3D.LShoulder, AngleDegrees, AngleDegrees, AngleDegrees);
        Source.AddBone(model.Character3D.RShoulder, AngleDegrees, AngleDegrees, AngleDegrees);
        Source.AddBone(model.Character3D.LForearm, AngleDegrees, AngleDegrees, AngleDegrees);
        Source.AddBone(model.Character3D.RForearm, AngleDegrees, AngleDegrees, AngleDegrees);
        Source.AddBone(model.Character3D.LThigh, AngleDegrees, AngleDegrees, AngleDegrees);
        Source.AddBone(model.Character3D.RThigh, AngleDegrees, AngleDegrees, AngleDegrees);
        Source.AddBone(model.Character3D.LShin, AngleDegrees, AngleDegrees, AngleDegrees);
        Source.AddBone(model.Character3D.RShin, AngleDegrees, AngleDegrees, AngleDegrees);
    }

    public override void ApplyParameters(double[] v, AnimationFrame f)
    {
        base.ApplyParameters(v, f);
        AlignChest(f);
        ApplyLimbRotations(f.pose);
    }
}
