/*
 * Energy term that penalises how far the head bone's rotation in each pose is from the character's
 * bind pose. The render and back target arrays are only stored and returned, and no output texture
 * is produced.
 */
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;

public sealed class BoneRotationDeltaSource : EnergyFunctionBase
{
    private CharacterModel model;
    private Character3D character;
    private Texture2D[] renderTargets;
    private Texture2D[] backTargets;

    public BoneRotationDeltaSource(CharacterModel model)
    {
        this.model = model;
        character = model.Character3D;
    }

    public override Texture2D[] GetRenderTargets()
    {
        return renderTargets;
    }

    public override void SetRenderTargets(Texture2D[] targets)
    {
        renderTargets = targets;
    }

    public override Texture2D[] GetBackTargets()
    {
        return backTargets;
    }

    public override void SetBackTargets(Texture2D[] targets)
    {
        backTargets = targets;
    }

    public override Texture2D GetOutputTexture()
    {
        return null;
    }

    /// <summary>
    /// Adds to energies[i] rather than assigning, so terms already summed there are kept; energies
    /// must be at least as long as frames.
    /// </summary>
    public override void ComputeCollisions(AnimationFrame[] frames, double[] energies)
    {
        for (int i = 0; i < frames.Length; i++)
        {
            energies[i] += ComputeEnergy(frames[i].pose);
        }
        EnergyFunctionBase.Discard(energies);
    }

    private double ComputeEnergy(Pose3D pose)
    {
        // A frame without a pose is scored with the character's current pose.
        if (pose == null)
        {
            pose = character.CurrentPose;
        }

        double energy = 0.0;
        energy += GetRotationDelta(character.Head, pose);
        // Angle times 0.1 times AverageDistance: angle 0.5 with AverageDistance 2 gives about 0.1.
        energy *= (double)0.1f * AverageDistance;
        return energy;
    }

    private double GetRotationDelta(Bone3D bone, Pose3D pose)
    {
        double angle = SplineSmoother.GetShortestAngleBetween(pose.Rotations[bone.Index], character.BindPose.Rotations[bone.Index]);
        return angle;
    }
}
