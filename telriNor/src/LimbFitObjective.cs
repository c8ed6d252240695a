/*
 * Scores a candidate limb pose for an optimizer that has no gradient. The parameters are degree
 * deltas applied to the pose captured at construction: three Euler angles for the parent bone, one
 * bend for the child bone, and, when the end bone is fitted, two turns for the end bone. Evaluate
 * writes them into a private working pose and refreshes the absolute transforms for the limb's
 * bone range. It then sums weighted squared position errors, a twist penalty and, optionally,
 * end-rotation and tip errors. ApplyParameters can write the same result into any pose.
 */
using System;
using System.Collections.Generic;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;

internal sealed class LimbFitObjective : ObjectiveFunction
{
    private readonly bool fitEndBone;
    private Character3D character;
    private Bone3D parentBone;
    private Bone3D childBone;
    private Bone3D endBone;
    private Bone3D tipBone;
    private Vector3 bendAxis;
    private Vector3 endAxisZ;
    private Vector3 endAxisY;
    private Pose3D workPose;
    private Matrix[] workTransforms;
    private Pose3D startPose;
    private Matrix[] startTransforms;
    private Quaternion[] startRotations;
    private Quaternion targetRotation;
    private Vector3[] targetPositions;
    private float startTwist;

    public LimbFitObjective(Limb3D limb, Dictionary<Bone3D, Bone3D> boneMap, Vector3[] targetPositions, Quaternion targetRotation, Pose3D pose, bool fitEndBone)
    {
        this.fitEndBone = fitEndBone;
        // GetDimension reads fitEndBone, so that flag must be set first. The starting parameters
        // are all zero, which reproduces the start pose.
        SetParameters(new double[GetDimension()]);

        parentBone = boneMap[limb.ParentBone];
        childBone = boneMap[limb.ChildBone];
        endBone = boneMap[limb.EndBone];
        // Only the end bone's first child can become the tip. If it has no mapped counterpart, the
        // tip term is dropped and the refresh stops at the end bone.
        if (boneMap.ContainsKey(limb.EndBone.Children[0]))
        {
            tipBone = boneMap[limb.EndBone.Children[0]];
        }
        else
        {
            tipBone = null;
        }

        character = parentBone.Character;

        Vector3 boneDirection = Vector3.Transform(childBone.Limit.BoneDirection, character.BindPose.Rotations[childBone.Index]);
        // The bend axis is perpendicular to both the child's bind-pose direction and its limit
        // direction, so the bend swings the child within the plane of those two.
        bendAxis = Vector3.Cross(boneDirection, childBone.Limit.LimitDirection);
        bendAxis.Normalize();

        endAxisZ = Vector3.Transform(Vector3.UnitZ, endBone.Limit.Orientation);
        endAxisY = Vector3.Transform(Vector3.UnitY, endBone.Limit.Orientation);

        startPose = pose.Clone();
        this.targetPositions = targetPositions;
        // This is the parent's starting twist, which ComputeCost penalizes moving away from.
        startTwist = parentBone.Limit.GetTwist(pose.Rotations[parentBone.Index]);
        startTransforms = character.ToAbsolutePose(startPose);
        startRotations = character.ToAbsoluteRotations(startPose);
        this.targetRotation = targetRotation;

        workPose = pose.Clone();
        // ComputeCost later refreshes only the limb's index range. Every other entry keeps the
        // values computed here.
        workTransforms = character.ToAbsolutePose(workPose);
    }

    public override int GetDimension()
    {
        if (fitEndBone)
            return 6;
        return 4;
    }

    public override bool IsDifferentialAvailable()
    {
        return false;
    }

    public override double Evaluate(double[] parameters)
    {
        ApplyParameters(parameters, workPose);
        return ComputeCost(workPose);
    }

    public void ApplyParameters(double[] parameters, Pose3D pose)
    {
        // With a scale of 1 the parameters are plain degrees. For example, {10, 0, 0, 30} turns
        // the parent 10° about X on top of its start rotation and bends the child 30°.
        float scale = 1f;

        EulerAngles123 angles = default(EulerAngles123);
        angles.RXDegrees += scale * (float)parameters[0];
        angles.RYDegrees += scale * (float)parameters[1];
        angles.RZDegrees += scale * (float)parameters[2];
        // Each call builds on the start rotation rather than on the pose's current value, so
        // deltas never accumulate across evaluations.
        pose.Rotations[parentBone.Index] = angles.ToQuaternion() * startPose.Rotations[parentBone.Index];

        float bendAngle = MathHelper.ToRadians(scale * (float)parameters[3]);
        Quaternion bend = Quaternion.CreateFromAxisAngle(bendAxis, bendAngle);
        bend.Normalize();
        pose.Rotations[childBone.Index] = bend * startPose.Rotations[childBone.Index];

        if (fitEndBone)
        {
            float angleZ = MathHelper.ToRadians(scale * (float)parameters[4]);
            Quaternion rotationZ = Quaternion.CreateFromAxisAngle(endAxisZ, angleZ);
            rotationZ.Normalize();

            float angleY = MathHelper.ToRadians(scale * (float)parameters[5]);
            Quaternion rotationY = Quaternion.CreateFromAxisAngle(endAxisY, angleY);
            rotationY.Normalize();

            // The end bone's Z-axis and Y-axis turns, both about axes taken from its limit
            // orientation, are combined with its start rotation.
            pose.Rotations[endBone.Index] = rotationZ * rotationY * startPose.Rotations[endBone.Index];
            return;
        }

        // Without end fitting, the end bone is reset to its start rotation, so a reused pose drops
        // any earlier end-bone delta.
        pose.Rotations[endBone.Index] = startPose.Rotations[endBone.Index];
    }

    public void ApplyDefaultParameters(Pose3D pose)
    {
        // This applies whatever parameters are currently stored on the objective; right after
        // construction those are zeros.
        ApplyParameters(GetParameters(), pose);
    }

    private double ComputeCost(Pose3D pose)
    {
        int lastIndex = tipBone == null ? endBone.Index : tipBone.Index;
        // Every bone whose index lies between the parent and the last limb bone is refreshed in
        // ascending index order.
        for (int i = parentBone.Index; i <= lastIndex; i++)
        {
            Character3D.CopyAbsoluteBoneTransform(workPose, workTransforms, character.Bones[i]);
        }

        Vector3 endError = workTransforms[endBone.Index].Translation - targetPositions[endBone.Index];
        // The end position error counts at full weight. For example, an end error of 0.1 adds
        // 0.01, a twist change of 0.5 adds 0.2 × 0.25 = 0.05, and a child error of 0.2 adds 0.3 ×
        // 0.04 = 0.012.
        double cost = endError.LengthSquared();

        float twist = parentBone.Limit.GetTwist(workPose.Rotations[parentBone.Index]);
        double twistChange = Math.Abs(twist - startTwist);
        cost += 0.2 * twistChange * twistChange;

        Vector3 childError = workTransforms[childBone.Index].Translation - targetPositions[childBone.Index];
        cost += 0.3 * childError.LengthSquared();

        if (fitEndBone)
        {
            Quaternion endRotation = endBone.GetAbsoluteRotation(workPose);
            // The rotation error is the squared shortest angle between the end bone's absolute
            // rotation and the target, and it is weighted 0.3.
            double rotationError = GetRotationError(endRotation, targetRotation);
            cost += 0.3 * rotationError;

            if (tipBone != null)
            {
                double tipError = (workTransforms[tipBone.Index].Translation - targetPositions[tipBone.Index]).LengthSquared();
                cost += 0.3 * tipError;
            }
        }

        return cost;
    }

    private float GetRotationError(Quaternion rotation, Quaternion target)
    {
        return SplineSmoother.GetShortestSquaredAngleBetween(rotation, target);
    }
}
