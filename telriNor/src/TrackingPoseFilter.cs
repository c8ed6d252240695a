/*
 * Configures a pose-tracking retargeter. Initialize sets cost-function flags and builds a
 * PoseTracker with per-bone weights, adding clavicles, feet and head according to the model's
 * switches, before base initialization runs. ApplyParameters post-processes each solved frame by
 * aligning the chest, clavicles and head, and OnPoseApplied aligns the feet and toes and resets
 * the hands.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor;
using telriNor.CharacterAnimation;

public class TrackingPoseFilter : PoseRetargeter    {
    protected float HeadAngleRadians;
    protected float DefaultWeight = 1;
    protected float PositionWeight = 1;
    protected float FootWeight = 1;
    protected float Tolerance = 0.01f;
    protected float RootWeight = 1;
    public TrackingPoseFilter() : base()
    {
    }
    public override int GetSampleCount() {
        return 128;
    }
    public override int MaxIterations() {
        return 100;
    }
    public override int GetParameterCount() {
        // Each entry in Bones adds two parameters to the base count; with head tracking on, Bones
        // holds only the head, which adds 2.
        return base.GetParameterCount() + ((this.Bones == null) ? 0 : (this.Bones.Length * 2));
    }
    protected override void Initialize(CharacterModel model) {
        model.CostFunction.SelectActive();
        model.CostFunction.SetFlagOne(true);
        model.CostFunction.SetFlagFour(true);
        model.CostFunction.SetFlagFive(false);
        // Source is replaced here, so bones are added to a fresh tracker on every Initialize.
        this.Source = new PoseTracker(model.Character3D, this.Tolerance, this.Tolerance, this.Tolerance);
        this.Source.AddBone(model.Character3D.Root, 0.1f, this.RootWeight, 0.1f);
        this.Source.AddBone(model.Character3D.Chest, 0.1f, 0.1f, 0.1f);
        if (model.ShoulderTrackingEnabled) {
            this.Source.AddBone(model.Character3D.RClavicle, 0f, 0f, 0.3f);
            this.Source.AddBone(model.Character3D.LClavicle, 0f, 0f, 0.3f);
        }
        float LShoulderWeightPeriphery = this.ComputeShoulderWeight(model.Character3D.LShoulder);
        this.Source.AddBone(model.Character3D.LShoulder, LShoulderWeightPeriphery, this.DefaultWeight, this.DefaultWeight);
        float RShoulderWeightPeriphery = this.ComputeShoulderWeight(model.Character3D.RShoulder);
        this.Source.AddBone(model.Character3D.RShoulder, RShoulderWeightPeriphery, this.DefaultWeight, this.DefaultWeight);
        this.Source.AddBone(model.Character3D.LForearm, 0f, this.DefaultWeight, 0f);
        this.Source.AddBone(model.Character3D.RForearm, 0f, this.DefaultWeight, 0f);
        this.Source.AddBone(model.Character3D.LThigh, this.DefaultWeight, this.DefaultWeight, this.DefaultWeight);
        this.Source.AddBone(model.Character3D.RThigh, this.DefaultWeight, this.DefaultWeight, this.DefaultWeight);
        this.Source.AddBone(model.Character3D.LShin, 0f, this.DefaultWeight, 0f);
        this.Source.AddBone(model.Character3D.RShin, 0f, this.DefaultWeight, 0f);
        if (model.FootTrackingEnabled) {
            this.Source.AddBone(model.Character3D.LFoot, this.FootWeight, this.FootWeight, 0f);
            this.Source.AddBone(model.Character3D.RFoot, this.FootWeight, this.FootWeight, 0f);
        }
        this.HeadAngleRadians = MathHelper.ToRadians(this.DefaultWeight);
        if (model.HeadTrackingEnabled)
        {
            this.Bones = new Bone3D[]
            {
                model.Character3D.Head
            };
        }
        // Base initialization runs last, so it sees the finished Source and Bones;
        // GetParameterCount reads Bones.
        base.Initialize(model);
    }
    protected float ComputeShoulderWeight(Bone3D bone) {
        Microsoft.Xna.Framework.Vector3 bone_dir = bone.Limit.BoneDirection;
        // Requires the bone to have at least one child; the child's rest direction is rotated by
        // that child's rotation in the cost function's current frame.
        Microsoft.Xna.Framework.Vector3 child_dir =Microsoft.Xna.Framework.Vector3.Transform(bone.Children[0].Limit.BoneDirection, this.Context.CostFunction.GetCurrentFrame().pose.Rotations[bone.Children[0].Index]);
        float angle = Math.Abs(VectorMath.AngleBetweenDegrees3D(bone_dir, child_dir));
        // A Gaussian in degrees: 0° gives 3, 20° gives 1 + 2e^-1 ≈ 1.74, and 60° gives ≈ 1.0002,
        // so a shoulder aligned with its child weighs most.
        float weight = 1 + 2*(float)Math.Exp(-angle*angle/400);
        return weight;
    }
    public override void ApplyParameters(double[] parameters, AnimationFrame frame) {
        base.ApplyParameters(parameters, frame);
        this.AlignChest(frame);
        // Clavicles are part of the fit when shoulder tracking is on, so they are realigned here
        // only when it is off.
        if (!this.Context.ShoulderTrackingEnabled) {
            this.AlignClavicles(frame);
        }
        if (this.Context.HeadTrackingEnabled) {
            this.ApplyPositions(parameters, frame, this.HeadAngleRadians);
            frame.pose.Rotations[this.Context.Character3D.Neck.Index] = frame.pose.Rotations[this.Context.Character3D.Head.Index];
        }
    }
    public override void OnBindPose(Pose3D pose) {
        base.OnBindPose(pose);
    }
    public override void OnPoseApplied(Pose3D pose) {
        // Runs after each pose is applied: feet are aligned before toes, and the hands are reset
        // last.
        this.AlignFeet(pose);
        this.AlignToes(pose);
        this.ResetHands(pose);
    }
}
