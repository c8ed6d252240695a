/*
 * Extends a pose retargeter with four extra parameters per limb: an offset of the limb's endpoint
 * in X, Y and Z, and a twist offset. InitializeLimbs records each limb's rest endpoint and twist
 * by solving against the base pose. ApplyParameters lets the base class apply its own parameters,
 * aligns the chest, builds a partial transform cache and then moves each limb to its rest target
 * plus the scaled offsets. TransformPose separately resets the parent-bone rotation of each arm
 * when that arm's angle check falls under 10 degrees.
 */
using System.Collections.Generic;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

public abstract class LimbConstraintBase : PoseRetargeter {
    protected float armRadius;
    protected float legRadius;
    private Vector3[] mInterestEndpoints;
    private float[] mInterestTwists;

    protected List<Limb3D> limbs = new List<Limb3D>();

    /// <summary>
    /// The limit is one degree in radians, so a twist parameter of 2 shifts the angle by about
    /// 0.035 radians.
    /// </summary>
    protected float twistLimit = MathHelper.ToRadians(1f);

    protected float strength = 1f;

    protected LimbConstraintBase() {
    }

    /// <summary>
    /// Each limb reads four parameters, so the 16 extra parameters cover four limbs. They follow
    /// the source's axis parameters in the array.
    /// </summary>
    public override int GetParameterCount() {
        return base.GetParameterCount() + 16;
    }

    protected virtual void InitializeLimbs() {
        // Both radii are 15 percent of the length of the first limb's child bone offset; a length
        // of 0.3 gives 0.045. The limbs list must not be empty.
        this.armRadius = 0.15f * (this.limbs[0].ChildBone.Offset).Length();
        this.legRadius = 0.15f * (this.limbs[0].ChildBone.Offset).Length();

        this.mInterestEndpoints = new Vector3[this.limbs.Count];
        this.mInterestTwists = new float[this.limbs.Count];

        for (int i = 0; i < this.mInterestTwists.Length; i++) {
            this.mInterestEndpoints[i] = this.limbs[i].GetEndpoint(this.BaseState.matrixCache);
            this.mInterestTwists[i] = this.limbs[i].GetTwistInRadians(this.BaseState.pose.Clone(), this.BaseState.matrixCache);
            Vector3 position;
            float angle;
            // The rest endpoint and twist that get stored are the solver's output for the cloned
            // base pose, and they replace the values read just above.
            LimbPoseOptimizer2.Solve(this.limbs[i], this.BaseState.pose.Clone(), out position, out angle);
            this.mInterestEndpoints[i] = position;
            this.mInterestTwists[i] = angle;
        }
    }

    public override void ApplyParameters(double[] parameters, AnimationFrame frame) {
        base.ApplyParameters(parameters, frame);
        this.AlignChest(frame);
        // The cache is set only while the limbs are placed and is cleared afterwards, so no later
        // step reads this partial set of transforms.
        frame.matrixCache = this.ComputeChestTransforms(frame.pose);
        this.ApplyLimbParameters(parameters, frame);
        frame.matrixCache = null;
    }

    private Matrix[] ComputeChestTransforms(Pose3D pose) {
        Matrix[] transforms = new Matrix[this.Source.GetCharacter().Bones.Count];
        List<Bone3D> nodes = this.Source.GetCharacter().Bones;
        // Only the bones whose index is up to the chest's, plus the parents of both shoulders, are
        // filled in; every other entry stays a zero matrix.
        for (int i = 0; i <= this.Source.GetCharacter().Chest.Index; i++) {
            Character3D.CopyAbsoluteBoneTransform(pose, transforms, nodes[i]);
        }

        Character3D.CopyAbsoluteBoneTransform(pose, transforms, this.Source.GetCharacter().RShoulder.Parent);
        Character3D.CopyAbsoluteBoneTransform(pose, transforms, this.Source.GetCharacter().LShoulder.Parent);
        return transforms;
    }

    private void ApplyLimbParameters(double[] parameters, AnimationFrame frame) {
        int index = this.Source.GetAxisCount();
        for (int i = 0; i < this.limbs.Count; i++) {
            // Limbs take their parameters in list order, starting right after the source's axis
            // count.
            this.ApplyLimbParameter(this.limbs[i], parameters, frame, this.mInterestEndpoints[i], this.mInterestTwists[i], ref index);
        }
    }

    private void ApplyLimbParameter(Limb3D limb, double[] parameters, AnimationFrame frame, Vector3 endpoint, float twist, ref int index) {
        float radius = this.armRadius;
        // Legs are recognised by reference against the context character's left and right legs;
        // every other limb uses armRadius.
        if (limb == this.Context.Character3D.LeftLeg || limb == this.Context.Character3D.RightLeg) {
            radius = this.legRadius;
        }
        Vector3 position = endpoint;
        // A parameter of 1 moves the target by one radius along that axis.
        position.X += radius * (float)parameters[index++];
        position.Y += radius * (float)parameters[index++];
        position.Z += radius * (float)parameters[index++];
        float angle = twist + this.twistLimit * (float)parameters[index++];
        limb.Set(position, angle, frame.pose, frame.matrixCache);
    }

    public override Pose3D TransformPose(Pose3D pose) {
        this.ClampLimbAngle(this.Source.GetCharacter().RightArm, pose, 10f);
        this.ClampLimbAngle(this.Source.GetCharacter().LeftArm, pose, 10f);
        return pose;
    }

    protected void ClampLimbAngle(Limb3D limb, Pose3D pose, float minAngle) {
        Vector3 dparentPosition = Vector3.Transform(limb.ParentBone.Limit.BoneDirection, pose.Rotations[limb.ParentBone.Index]);
        Vector3 dchildPosition = Vector3.Transform(limb.ChildBone.Limit.BoneDirection, pose.Rotations[limb.ChildBone.Index]);
        // The angle compares the parent's unrotated bone direction with the child's rotated
        // direction, in degrees.
        float angle = VectorMath.AngleBetweenDegrees3D(limb.ParentBone.Limit.BoneDirection, dchildPosition);
        if (angle < minAngle) {
            // The new parent rotation combines three parts: the bind rotation, a turn from the
            // bind direction onto the limit direction, and a turn from the limit direction onto
            // the parent's current direction. The child's rotation is left unchanged.
            Quaternion rotation = VectorMath.RotationBetween(limb.ParentBone.Limit.LimitDirection, dparentPosition);
            Vector3 bindDirection = Vector3.Transform(limb.ParentBone.Limit.BoneDirection, this.Source.GetCharacter().BindPose.Rotations[limb.ParentBone.Index]);
            pose.Rotations[limb.ParentBone.Index] = rotation * VectorMath.RotationBetween(bindDirection, limb.ParentBone.Limit.LimitDirection) * this.Source.GetCharacter().BindPose.Rotations[limb.ParentBone.Index];
        }
    }
}
