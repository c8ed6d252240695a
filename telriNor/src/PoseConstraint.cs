/*
 * Abstract retargeting constraint. Initialize configures the model's cost function and builds a
 * PoseTracker whose parameters drive root translation, root and chest rotation, and clavicle
 * rotation when shoulder tracking is on. It also lists the eight shoulder, forearm, thigh and shin
 * bones to solve, then hands off to the base. OnBindPose later pins feet, toes and any untracked
 * clavicles to their bind rotations. Subclasses decide how parameters map onto those bones.
 */
using Microsoft.Xna.Framework;


public abstract class PoseConstraint : PoseRetargeter
{
    /// <summary>
    /// Set from AngleDegrees in Initialize; with the default of 1 degree it is about 0.01745.
    /// </summary>
    protected float Radians;

    protected float AngleDegrees = 1f;

    /// <summary>
    /// Passed as all three translation scales of the tracker, so any positive value enables X, Y
    /// and Z translation, each parameter multiplied by 0.01.
    /// </summary>
    protected float Smoothing = 0.01f;
    
    /// <summary>
    /// Used as the root bone's second limit value, while its other two stay at 0.1.
    /// </summary>
    protected float RootWeight = 1f;

    protected PoseConstraint()
    {
    }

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
        // Derived only here, so changing AngleDegrees after Initialize leaves Radians unchanged.
        Radians = MathHelper.ToRadians(AngleDegrees);

        model.CostFunction.SelectActive();
        model.CostFunction.SetFlagOne(true);
        model.CostFunction.SetFlagFour(true);
        model.CostFunction.SetFlagFive(false);

        Source = new PoseTracker(model.Character3D, Smoothing, Smoothing, Smoothing);
        Source.AddBone(model.Character3D.Root, 0.1f, RootWeight, 0.1f);
        Source.AddBone(model.Character3D.Chest, 0.1f, 0.1f, 0.1f);
        
        if (model.ShoulderTrackingEnabled)
        {
            // Allow a little bit of "forward" motion in the shoulders.
            Source.AddBone(model.Character3D.RClavicle, 0.0f, 0.0f, 0.3f);
            Source.AddBone(model.Character3D.LClavicle, 0.0f, 0.0f, 0.3f);
        }

        Bones = new telriNor.CharacterAnimation.Bone3D[]
        {
            model.Character3D.LShoulder,
            model.Character3D.RShoulder,
            model.Character3D.LForearm,
            model.Character3D.RForearm,
            model.Character3D.LThigh,
            model.Character3D.RThigh,
            model.Character3D.LShin,
            model.Character3D.RShin,
        };
        
        base.Initialize(model);
    }

    public override void OnBindPose(telriNor.CharacterAnimation.Pose3D pose)
    {
        base.OnBindPose(pose);

        if (!Context.ShoulderTrackingEnabled)
        {
            // When we're not tracking the shoulder, then just use the bind pose.
            ResetBoneRotation(pose, Context.Character3D.RClavicle);
            ResetBoneRotation(pose, Context.Character3D.LClavicle);
        }

        // Feet and toes are reset whether or not shoulders are tracked, and after the base
        // handler, so they end at their bind rotations.
        ResetBoneRotation(pose, Context.Character3D.RFoot);
        ResetBoneRotation(pose, Context.Character3D.LFoot);
        ResetBoneRotation(pose, Context.Character3D.RToe);
        ResetBoneRotation(pose, Context.Character3D.LToe);
    }
}
