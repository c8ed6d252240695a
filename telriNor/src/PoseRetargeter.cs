/*
 * Base class for items that turn a pose tracker's parameter vector into a character pose. It
 * reports the tracker's axis count as its parameter count, 128 samples and 100 iterations.
 * Initialize builds a frame for each bone from the bind pose and the base state. The frame holds
 * the direction to the bone's first child, that direction in the bind pose, and a tangent and
 * normal that are perpendicular to the rotated axis. The apply helpers read values stored after
 * the tracker's own entries in the marker array: two per bone for positions, three per bone for
 * rotations. The align and reset helpers then adjust spine, clavicles, feet, toes, hands, head and
 * neck.
 */
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;

public abstract class PoseRetargeter : FrameItem
{
    protected PoseTracker Source;
    protected Bone3D[] Bones;
    protected Vector3[] BoneDirections;
    protected Vector3[] BindDirections;
    protected Vector3[] WorldDirections;
    protected Vector3[] Axes;
    protected Vector3[] Perpendiculars;
    protected Vector3[] Tangents;
    protected Vector3[] Normals;

    public override int GetParameterCount()
    {
        return Source.GetAxisCount();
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
        // With no Bones set, none of the per-bone arrays are created, and the helpers that loop
        // over Bones cannot work.
        if (Bones != null)
        {
            BoneDirections = new Vector3[Bones.Length];
            BindDirections = new Vector3[Bones.Length];
            WorldDirections = new Vector3[Bones.Length];

            for (int i = 0; i < Bones.Length; i++)
            {
                Bone3D limb = Bones[i];
                // Each bone's direction is its first child's default offset, normalized. The bind
                // direction is that vector rotated by the bone's bind-pose rotation.
                BoneDirections[i] = limb.Children[0].DefaultOffset;
                BoneDirections[i].Normalize();

                BindDirections[i] = Vector3.Transform(BoneDirections[i], model.Character3D.BindPose.Rotations[limb.Index]);
                BindDirections[i].Normalize();
            }

            Axes = new Vector3[Bones.Length];
            Perpendiculars = new Vector3[Bones.Length];
            Tangents = new Vector3[Bones.Length];
            Normals = new Vector3[Bones.Length];

            for (int i = 0; i < Bones.Length; i++)
            {
                Bone3D limb = Bones[i];

                Axes[i] = BoneDirections[i];
                Perpendiculars[i] = Vector3.Cross(BoneDirections[i], Vector3.UnitZ);
                Perpendiculars[i].Normalize();

                // The axis and perpendicular are rotated by the base state's rotation rather than
                // the bind pose, so the frames follow the base state.
                Axes[i] = Vector3.Transform(Axes[i], BaseState.pose.Rotations[limb.Index]);
                Axes[i].Normalize();

                Perpendiculars[i] = Vector3.Transform(Perpendiculars[i], BaseState.pose.Rotations[limb.Index]);
                Perpendiculars[i].Normalize();

                Tangents[i] = Perpendiculars[i];
                // The perpendicular is orthogonal to the bone direction by construction, and the
                // normal is crossed from both, so tangent, axis and normal are mutually
                // orthogonal.
                Normals[i] = Vector3.Cross(Perpendiculars[i], Axes[i]);
                Normals[i].Normalize();
            }
        }
    }

    protected void ResetBoneRotation(Pose3D pose, Bone3D bone)
    {
        pose.Rotations[bone.Index] = bone.Character.BindPose.Rotations[bone.Index];
    }

    protected void ApplyPositions(double[] markerValues, AnimationFrame frame, float inputOptimizationMultiplier)
    {
        // The extra values start right after the tracker's axes, and each bone consumes two of
        // them. With 10 axes and 3 bones, entries 10 to 15 are read.
        int inputIndex = Source.GetAxisCount();

        for (int i = 0; i < Bones.Length; i++)
        {
            Vector3 relativeY = ComputeOffset(markerValues, ref inputIndex, Tangents[i], Normals[i], inputOptimizationMultiplier);

            // The offset in the tangent–normal plane tilts the base axis, and only the direction
            // is kept. Values (0.5, 0) with a multiplier of 1 tilt the axis about 26.6° toward the
            // tangent.
            Vector3 y = Axes[i] + relativeY;
            y.Normalize();

            Bone3D limbChild = Bones[i];

            Quaternion rotation = VectorMath.RotationFromTo(BindDirections[i], y);

            // The turn from the bind direction onto y is combined with the bind rotation, so the
            // frame's previous rotation for this bone is overwritten.
            Quaternion localRotation = rotation * Context.Character3D.BindPose.Rotations[limbChild.Index];
            localRotation.Normalize();

            frame.pose.Rotations[limbChild.Index] = localRotation;
        }
    }

    protected Vector3 ComputeOffset(double[] markerValues, ref int index, Vector3 pointingX, Vector3 baseY, float inputOptimizationMultiplier)
    {
        Vector3 alongX = inputOptimizationMultiplier * (float)markerValues[index++] * pointingX;
        Vector3 alongY = inputOptimizationMultiplier * (float)markerValues[index++] * baseY;
        return alongX + alongY;
    }

    protected void ApplyRotations(double[] markerValues, AnimationFrame frame, float inputOptimizationMultiplier)
    {
        // Each bone consumes three values, read as an axis-angle vector, starting from the same
        // index used by ApplyPositions.
        int inputIndex = Source.GetAxisCount();

        for (int i = 0; i < Bones.Length; i++)
        {
            Quaternion rotation = ComputeRotation(markerValues, ref inputIndex, inputOptimizationMultiplier);
            int boneIndex = Bones[i].Index;
            // The delta is applied on top of the tracker's current pose for that bone, not on top
            // of the frame's earlier value.
            frame.pose.Rotations[boneIndex] = rotation * Source.GetPose().Rotations[boneIndex];
        }
    }

    protected Quaternion ComputeRotation(double[] markerValues, ref int index, float inputOptimizationMultiplier)
    {
        Vector3 axisAngle;
        axisAngle.X = (float)markerValues[index++];
        axisAngle.Y = (float)markerValues[index++];
        axisAngle.Z = (float)markerValues[index++];
        return AxisAngleToQuaternion(axisAngle, inputOptimizationMultiplier);
    }

    protected static Quaternion AxisAngleToQuaternion(Vector3 axisAngle, float inputOptimizationMultiplier)
    {
        float inputLength = axisAngle.Length();
        // Vectors shorter than the tolerance yield identity, which also avoids normalizing a
        // near-zero vector.
        if (inputLength < VectorMath.AngleTolerance)
        {
            return Quaternion.Identity;
        }

        axisAngle.Normalize();
        // The angle in radians is the vector's length times the multiplier. For example, (0, 0.5,
        // 0) with a multiplier of 2 gives 1 radian about Y.
        Quaternion result = Quaternion.CreateFromAxisAngle(axisAngle, inputLength * inputOptimizationMultiplier);
        result.Normalize();
        return result;
    }

    protected void ApplyLimbRotations(Pose3D pose)
    {
        for (int i = 0; i < Bones.Length; i++)
        {
            Bone3D limbChild = Bones[i];

            WorldDirections[i] = Vector3.Transform(BoneDirections[i], pose.Rotations[limbChild.Index]);
            WorldDirections[i].Normalize();

            // The new rotation depends only on where the bone points. Two input rotations that
            // differ only by a turn about the bone direction therefore give the same result.
            Quaternion rotation = VectorMath.RotationFromTo(BindDirections[i], WorldDirections[i]);

            Quaternion localRotation = rotation * Context.Character3D.BindPose.Rotations[limbChild.Index];
            localRotation.Normalize();

            pose.Rotations[limbChild.Index] = localRotation;
        }
    }

    public override void ApplyParameters(double[] markerValues, AnimationFrame frame)
    {
        // The default path builds the pose from the tracker alone, ignoring any extra values, and
        // clears the appearance.
        frame.pose = Source.BuildPose(markerValues);
        frame.appearance = null;
    }

    protected override double ExtraCost(double[] markerValues)
    {
        return 0d;
    }

    protected void AlignChest(AnimationFrame frame)
    {
        Character3D character = Source.GetCharacter();

        Quaternion rotation = frame.pose.Rotations[character.Chest.Index];

        // The middle and lower spine copy the chest's local rotation, so all three turn by the
        // same local amount.
        frame.pose.Rotations[character.MiddleSpine.Index] = rotation;
        frame.pose.Rotations[character.LowerSpine.Index] = rotation;
    }

    protected void AlignClavicles(AnimationFrame frame)
    {
        Character3D character = Source.GetCharacter();

        AlignClavicle(character.LClavicle, frame.pose);
        AlignClavicle(character.RClavicle, frame.pose);
    }

    protected void AlignClavicle(Bone3D clavicleBone, Pose3D pose)
    {
        Character3D character = Source.GetCharacter();
        Quaternion originalRotation = pose.Rotations[clavicleBone.Index];
        // The clavicle's rotation is replaced by a pure Z-axis turn of the preferred angle
        // computed from the current pose.
        float angle = character.GetPreferedClavicleAngleInRadians(clavicleBone, pose);
        Quaternion rotation = Quaternion.CreateFromAxisAngle(Vector3.UnitZ, angle);
        rotation.Normalize();
        pose.Rotations[clavicleBone.Index] = rotation;

        Bone3D upperArm = clavicleBone.Children[0];
        Quaternion upperArmRotation = pose.Rotations[upperArm.Index];
        // Once the clavicle is placed, the upper arm keeps its absolute orientation
        Quaternion newUpperArmRotation = Quaternion.Inverse(rotation) * originalRotation * upperArmRotation;
        newUpperArmRotation.Normalize();
        pose.Rotations[upperArm.Index] = newUpperArmRotation;
    }

    public override void OnBindPose(Pose3D pose)
    {
        base.OnBindPose(pose);
        Character3D character = Context.Character3D;

        // When feet or head are untracked, those bones go back to their bind rotations after the
        // base class has handled the pose.
        if (!Context.FootTrackingEnabled)
        {
            ResetBone(character.LFoot, pose);
            ResetBone(character.RFoot, pose);
            ResetBone(character.LToe, pose);
            ResetBone(character.RToe, pose);
        }

        if (!Context.HeadTrackingEnabled)
        {
            ResetBone(character.Head, pose);
            ResetBone(character.Neck, pose);
        }
    }

    protected void ResetBone(Bone3D bone, Pose3D pose)
    {
        pose.Rotations[bone.Index] = bone.Character.BindPose.Rotations[bone.Index];
    }

    protected void AlignToes(Pose3D pose)
    {
        if (Context.FootTrackingEnabled)
        {
            // The toe optimization runs only while foot tracking is enabled. ResetHands runs its
            // roll constraint regardless.
            BoneCollisionCost.RunOptimization(new BoneTransformOp(Source.GetCharacter().LToe, pose));
            BoneCollisionCost.RunOptimization(new BoneTransformOp(Source.GetCharacter().RToe, pose));
        }
    }

    protected void ResetHands(Pose3D pose)
    {
        BoneCollisionCost.RunOptimization(new BoneRollConstraint(Source.GetCharacter().LHand, pose));
        BoneCollisionCost.RunOptimization(new BoneRollConstraint(Source.GetCharacter().RHand, pose));
    }

    /// <summary>
    /// Turns each foot so that it points along its toe bone.
    /// </summary>
    protected void AlignFeet(Pose3D pose)
    {
        ResetBonePoseOrientationForFootBone(Source.GetCharacter().LFoot, pose);
        ResetBonePoseOrientationForFootBone(Source.GetCharacter().RFoot, pose);
    }

    private void ResetBonePoseOrientationForFootBone(Bone3D upperFootBone, Pose3D pose)
    {
        // The child offset is rotated by the foot's current rotation. The foot's rotation is then
        // replaced by the turn from the unrotated offset to that result, so any roll about the
        // offset is dropped.
        Vector3 newFoot = Vector3.Transform(upperFootBone.Children[0].Offset, pose.Rotations[upperFootBone.Index]);
        Quaternion footRotation = VectorMath.RotationBetween(upperFootBone.Children[0].Offset, newFoot);
        pose.Rotations[upperFootBone.Index] = footRotation;
    }
}
