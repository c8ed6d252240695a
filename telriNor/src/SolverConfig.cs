/*
 * Pose solver settings with a fixed budget of 256 samples and 150 iterations. Initialize sets up
 * the cost function, builds a PoseTracker over the root, chest and, when enabled, clavicles and
 * feet, then registers both arms and legs. OnBindPose pins the clavicles to the bind pose when
 * shoulder tracking is off, and OnPoseApplied aligns the toes before resetting the hands.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;
using System;

public class SolverConfig : LimbConstraintBase
{
    protected float positionTolerance = 0.01f;
    protected float RootWeight = 1f;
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
        // The same tolerance goes to all three tracker parameters.
        this.Source = new PoseTracker(model.Character3D, positionTolerance, positionTolerance, positionTolerance);
        this.Source.AddBone(model.Character3D.Root, 0.1f, RootWeight, 0.1f);
        this.Source.AddBone(model.Character3D.Chest, 0.1f, 0.1f, 0.1f);
        // Clavicles are tracked only when shoulder tracking is on; otherwise OnBindPose holds them
        // at the bind pose.
        if (model.ShoulderTrackingEnabled)
        {
            this.Source.AddBone(model.Character3D.RClavicle, 0f, 0f, 0.3f);
            this.Source.AddBone(model.Character3D.LClavicle, 0f, 0f, 0.3f);
        }
        if (model.FootTrackingEnabled)
        {
            this.Source.AddBone(model.Character3D.LFoot, strength, 0f, 0f);
            this.Source.AddBone(model.Character3D.RFoot, strength, 0f, 0f);
        }
        // Limbs come from the tracker's character, so these calls must follow the creation of
        // Source, and InitializeLimbs runs only after all four are added.
        this.limbs.Add(this.Source.GetCharacter().LeftArm);
        this.limbs.Add(this.Source.GetCharacter().RightArm);
        this.limbs.Add(this.Source.GetCharacter().LeftLeg);
        this.limbs.Add(this.Source.GetCharacter().RightLeg);
        this.InitializeLimbs();
    }
    public override telriNor.CharacterAnimation.Pose3D TransformPose(telriNor.CharacterAnimation.Pose3D pose)
    {
        return pose;
    }
    public override void OnBindPose(telriNor.CharacterAnimation.Pose3D pose)
    {
        base.OnBindPose(pose);
        if (!this.Context.ShoulderTrackingEnabled)
        {
            pose.Rotations[Context.Character3D.RClavicle.Index] = Context.Character3D.BindPose.Rotations[Context.Character3D.RClavicle.Index];
            pose.Rotations[Context.Character3D.LClavicle.Index] = Context.Character3D.BindPose.Rotations[Context.Character3D.LClavicle.Index];
        }
    }
    public override void OnPoseApplied(telriNor.CharacterAnimation.Pose3D pose)
    {
        this.AlignToes(pose);
        this.ResetHands(pose);
    }
}
