/*
 * Retargets poses through a PoseTracker over five bones: root, both shoulders and both thighs.
 * Initialize clears a cost-function flag, resets the character to its bind pose with the shoulders
 * rotated, then builds the tracker. After each pose is applied, OnPoseApplied moves the root's
 * rotation and translation offset out of the pose and into every camera. The character then sits
 * at its bind placement while its view relative to the cameras is kept, and the scene repaints.
 */
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;
using Microsoft.Xna.Framework;
using System;

public sealed class CharacterRootAdjuster : PoseRetargeter
{
    public override int GetParameterCount()
    {
        // Depends on Source, which Initialize sets, so this count is only meaningful after
        // initialization.
        return this.Source.GetAxisCount();
    }

    protected override void Initialize(CharacterModel model)
    {
        model.CostFunction.SetFlagFive(false);
        this.ResetToBindPose(model);
        this.Source = new PoseTracker(model.Character3D, 0.01, 0.01, 0.01);
        this.Source.AddBone(model.Character3D.Root, 0f, 1f, 0f);
        this.Source.AddBone(model.Character3D.LShoulder, 0f, 0f, 5f);
        this.Source.AddBone(model.Character3D.RShoulder, 0f, 0f, 5f);
        this.Source.AddBone(model.Character3D.LThigh, 0f, 5f, 0f);
        this.Source.AddBone(model.Character3D.RThigh, 0f, 5f, 0f);
    }

    public override void ApplyParameters(double[] parameters, AnimationFrame frame)
    {
        base.ApplyParameters(parameters, frame);
        // After the base call, the frame's appearance is replaced by a clone of BaseState's.
        frame.appearance = this.BaseState.appearance.Clone();
    }

    private void ResetToBindPose(CharacterModel model)
    {
        Pose3D pose = model.Character3D.BindPose.Clone();
        // Keeps the current translation so that resetting the rotations does not move the
        // character.
        pose.Translation = model.Character3D.CurrentPose.Translation;
        model.Character3D.CurrentPose = pose;
        EulerAngles123 angles = new EulerAngles123(model.Character3D.LShoulder.LocalRotation);
        // Subtracting -90 adds 90 degrees to the left shoulder's X; the right shoulder then gets
        // -90, mirroring it.
        angles.RXDegrees -= -90f;
        model.Character3D.LShoulder.LocalRotation = angles.ToQuaternion();
        angles = new EulerAngles123(model.Character3D.RShoulder.LocalRotation);
        angles.RXDegrees -= 90f;
        model.Character3D.RShoulder.LocalRotation = angles.ToQuaternion();
    }

    public override void OnPoseApplied(Pose3D pose)
    {
        Quaternion rootRotation = pose.Rotations[this.Context.Character3D.Root.Index];
        Quaternion inverseRotation = Quaternion.Inverse(rootRotation);
        // Offset from the bind translation, e.g. translation (0,1,2) with bind (0,1,0) gives
        // (0,0,2).
        Vector3 offset = pose.Translation - this.Context.Character3D.BindPose.Translation;
        for (int i = 0; i < this.Context.Cameras.Count; i++)
        {
            // Each camera gets the same inverse rotation and offset removal applied to the pose
            // below, so the view relative to the character is unchanged.
            this.Context.Cameras[i].Rotation = inverseRotation * this.Context.Cameras[i].Rotation;
            this.Context.Cameras[i].Position -= offset;
            this.Context.Cameras[i].Position = Vector3.Transform(this.Context.Cameras[i].Position, inverseRotation);
        }
        pose.Translation = pose.Translation - offset;
        // Inverse times the root rotation yields identity, leaving the root unrotated at its bind
        // translation.
        pose.Rotations[this.Context.Character3D.Root.Index] = inverseRotation * pose.Rotations[this.Context.Character3D.Root.Index];
        // The view is refreshed from the default camera after the cameras were moved.
        this.Context.View = this.Context.DefaultCamera.View;
        this.Context.RepaintAndPresent();
    }
}
