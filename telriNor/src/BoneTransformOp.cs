using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;

/// <summary>
/// Cost term that bends a toe bone about Z, by an angle in degrees, to keep it off the ground.
/// </summary>
internal sealed class BoneTransformOp : BoneCollisionCost
{
    public BoneTransformOp(Bone3D bone, Pose3D startPose)
        : base(bone, startPose)
    {
    }

    protected override Quaternion ComputeRotation(float angle)
    {
        return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, MathHelper.ToRadians(angle));
    }

    protected override float GetMin(Bone3D bone)
    {
        return 1.0f;
    }
}
