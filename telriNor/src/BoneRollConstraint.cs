/*
 * A weight-20 roll constraint for a hand bone that rotates about the Z axis. The constructor
 * compares the length of the first child's offset with the bone's absolute Y translation. If the
 * child is longer, it turns the reference pose by 30 degrees about Z; otherwise it resets the
 * start pose rotation to the bind pose. IsAligned reports the second case.
 */
using System;

using Microsoft.Xna.Framework;

using telriNor.CharacterAnimation;

internal sealed class BoneRollConstraint : BoneCollisionCost
{
    private bool _needsShake = true;

    public BoneRollConstraint(Bone3D bone, telriNor.CharacterAnimation.Pose3D startPose)
        : base(bone, startPose)
    {
        // The bone needs at least one child, otherwise Children[0] throws.
        float childLength = bone.Children[0].Offset.Length();

        float boneLength = AbsolutePoseMatrices[bone.Index].Translation.Y;

        // seems THE BONE is pointing in the wrong direction
        // it's length is smaller that its childs
        _needsShake = childLength > boneLength;

        if (_needsShake)
        {

            // here we shake the bone direction

            double angle = MathHelper.ToRadians(30 * GetMin(bone));


            Quaternion q = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, (float)angle);

            q.Normalize();

            ReferencePose.Rotations[bone.Index] = q * ReferencePose.Rotations[bone.Index];
        }
        else
        {
            // Writes into the caller's startPose array in place.
            startPose.Rotations[bone.Index] = Character.BindPose.Rotations[bone.Index];
        }
    }

    public bool IsAligned
    {
        get
        {
            return !_needsShake;
        }
    }

    protected override double ContraintWeight()
    {
        return 20;
    }

    protected override Quaternion ComputeRotation(float angle)
    {
        float radAngle = MathHelper.ToRadians(angle);

        return Quaternion.CreateFromAxisAngle(Vector3.UnitZ, radAngle);
    }

    /// <summary>
    /// Any bone other than the two hands throws ArgumentException.
    /// </summary>
    protected override float GetMin(Bone3D bone)
    {
        if (bone == Character.LHand)
        {
            return 1.0f;
        }
        if (bone == Character.RHand)
        {
            return -1.0f;
        }
        throw new ArgumentException();
    }
}
