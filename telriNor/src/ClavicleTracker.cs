/*
 * Energy term that scores each candidate pose by how far each clavicle's first child offset,
 * rotated by that pose, lies from a target computed in PrepareFrame. PrepareFrame must run first;
 * until it does, both targets are zero vectors. Render and back targets are only stored, and the
 * term produces no output texture.
 */
using System;
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Energy term that keeps both clavicles close to their preferred orientation.
/// </summary>
public sealed class ClavicleTracker : EnergyFunctionBase
{
    private CharacterModel model;
    private Character3D character;
    private Vector3 rightTarget;
    private Vector3 leftTarget;
    private Texture2D[] renderTargets;
    private Texture2D[] backTargets;

    public ClavicleTracker(CharacterModel model)
    {
        this.model = model;
        this.character = model.Character3D;
    }

    public override Texture2D[] GetRenderTargets()
    {
        return this.renderTargets;
    }

    public override void SetRenderTargets(Texture2D[] targets)
    {
        this.renderTargets = targets;
    }

    public override Texture2D[] GetBackTargets()
    {
        return this.backTargets;
    }

    public override void SetBackTargets(Texture2D[] targets)
    {
        this.backTargets = targets;
    }

    public override Texture2D GetOutputTexture()
    {
        return null;
    }

    public override void PrepareFrame(int frameIndex, CharacterModel model)
    {
        base.PrepareFrame(frameIndex, model);
        // Targets are computed once per frame from the current frame's pose and then stay fixed
        // while ComputeCollisions scores the candidate poses.
        this.rightTarget = GetPreferredChildOffset(this.character.RClavicle, GetCurrentFrame().pose);
        this.leftTarget = GetPreferredChildOffset(this.character.LClavicle, GetCurrentFrame().pose);
    }

    /// <summary>
    /// The target is the first child's offset rotated about Z by the character's preferred clavicle
    /// angle in degrees, so the bone must have at least one child.
    /// </summary>
    private Vector3 GetPreferredChildOffset(Bone3D bone, Pose3D pose)
    {
        float angle = this.character.GetPreferedClavicleAngleInDegrees(bone, pose);
        EulerAngles123 rotation = default(EulerAngles123);
        rotation.RZDegrees = angle;
        Bone3D child = bone.Children[0];
        Vector3 offset = Vector3.Transform(child.Offset, rotation.ToQuaternion());
        return offset;
    }

    /// <summary>
    /// Adds to each slot instead of overwriting it, so this term sums with the others; frames with
    /// a null pose leave their slot unchanged.
    /// </summary>
    public override void ComputeCollisions(AnimationFrame[] frames, double[] results)
    {
        for (int i = 0; i < frames.Length; i++)
        {
            if (frames[i].pose != null)
                results[i] += ComputeEnergy(frames[i].pose);
        }
        EnergyFunctionBase.Discard(results);
    }

    private double ComputeEnergy(Pose3D pose)
    {
        if (pose == null)
            pose = this.character.CurrentPose;

        double energy = 0d;
        energy += ComputeDeviation(this.character.RClavicle, pose);
        energy += ComputeDeviation(this.character.LClavicle, pose);
        // The two distances are summed and then scaled by AverageDistance; deviations of 0.1 and
        // 0.2 with AverageDistance 2 give 0.6.
        energy *= 1d * AverageDistance;
        return energy;
    }

    private double ComputeDeviation(Bone3D bone, Pose3D pose)
    {
        Vector3 target;
        // Bones are matched by instance, not by name, and any bone other than the two clavicles
        // throws ArgumentException.
        if (ReferenceEquals(bone, this.character.LClavicle))
            target = this.leftTarget;
        else if (ReferenceEquals(bone, this.character.RClavicle))
            target = this.rightTarget;
        else
            throw new ArgumentException();

        Vector3 actual = Vector3.Transform(bone.Children[0].Offset, pose.Rotations[bone.Index]);
        double deviation = 0d;
        deviation = (actual - target).Length();
        return deviation;
    }
}
