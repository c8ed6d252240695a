/*
 * Adds the left shoulder and left forearm to the optimizer's source after base setup, each with
 * one nonzero weight of three.
 */
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

internal sealed class ArmPoseConstraints : ProjectOptimizerBase
{
    protected override void Initialize(CharacterModel ik)
    {
        base.Initialize(ik);
        this.Source.AddBone(ik.Character3D.LShoulder, 1f, 0f, 0f);
        this.Source.AddBone(ik.Character3D.LForearm, 0f, 1f, 0f);
    }
}
