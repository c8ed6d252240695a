using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.XnaIntegration;
using Colors = Microsoft.Xna.Framework.Graphics.Color;

public sealed class FootIkPoseModifier : LimbConstraintBase
{
    public override int GetSampleCount()
    {
        return 256;
    }

    public override int MaxIterations()
    {
        return 150;
    }

    protected override void Initialize(CharacterModel model)
    {
        model.CostFunction.SelectActive();
        model.CostFunction.SetFlagOne(true);
        model.CostFunction.SetFlagFour(true);
        model.CostFunction.SetFlagFive(false);
        Source = new PoseTracker(model.Character3D, 0.001, 0.001, 0.001);
        Source.AddBone(model.Character3D.Root, 0.1f, 0.1f, 0.1f);
        Source.AddBone(model.Character3D.Chest, 0.1f, 0.1f, 0.1f);
        // Feet get weight only on the first axis, and only when foot tracking is on. Otherwise
        // just the root and chest are tracked.
        if (model.FootTrackingEnabled)
        {
            Source.AddBone(model.Character3D.LFoot, strength, 0f, 0f);
            Source.AddBone(model.Character3D.RFoot, strength, 0f, 0f);
        }
        // Limbs have to be listed before InitializeLimbs runs.
        limbs.Add(Source.GetCharacter().LeftArm);
        limbs.Add(Source.GetCharacter().LeftLeg);
        limbs.Add(Source.GetCharacter().RightArm);
        limbs.Add(Source.GetCharacter().RightLeg);
        InitializeLimbs();
        armRadius = 0.001f;
        // Converts 0.3 degrees to about 0.00524 radians.
        twistLimit = MathHelper.ToRadians(0.3f);
    }

    public override void OnPoseApplied(Pose3D pose)
    {
        // Toes are aligned before the hands are reset on the same pose.
        AlignToes(pose);
        ResetHands(pose);
    }
}
