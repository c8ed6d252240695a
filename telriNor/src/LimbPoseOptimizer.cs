/*
 * Fits a limb's parent and child bone rotations so that the limb's endpoint reaches a target
 * position, using NelderMeadOptimizer over four parameters. The first three are Euler angles in
 * degrees for the parent bone and the fourth is an angle in degrees about the child axis. All four
 * are applied as offsets on top of the starting pose. Each evaluation refreshes the limb's
 * absolute transforms and sums squared endpoint distance, weighted twist and joint-limit costs,
 * and a penalty for intersecting the torso bones. Optimize searches from zero offsets and then
 * writes the resulting parameters into the caller's pose.
 */
using System;
using System.Diagnostics;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.EulerAngles;
using telriNor.Optimization;

internal sealed class LimbPoseOptimizer : ObjectiveFunction
{
    private Limb3D limb;

    private Character3D character;

    private Vector3 childAxis;

    private Pose3D workingPose;

    private Matrix[] absoluteTransforms;

    private Pose3D initialPose;

    private Vector3 targetPosition;

    private float targetTwist;

    public LimbPoseOptimizer(Limb3D limb, Vector3 targetPosition, float targetTwist, Pose3D pose)
    {
        // GetDimension returns a constant, so it can be called before the fields are assigned.
        SetParameters(new double[GetDimension()]);
        this.limb = limb;
        childAxis = limb.ChildAxis;
        character = limb.ParentBone.Character;
        // Offsets are always applied to this untouched copy, so repeated evaluations do not build
        // on each other.
        initialPose = pose.Clone();
        this.targetPosition = targetPosition;
        this.targetTwist = targetTwist;
        workingPose = pose.Clone();
        // Absolute transforms are computed once for the whole pose. ComputeCost refreshes only the
        // limb's bones afterwards.
        absoluteTransforms = character.ToAbsolutePose(workingPose);
    }

    [global::System.Runtime.CompilerServices.SpecialName]
    public override int GetDimension()
    {
        return 4;
    }

    [global::System.Runtime.CompilerServices.SpecialName]
    public override bool IsDifferentialAvailable()
    {
        return false;
    }

    public override double Evaluate(double[] parameters)
    {
        // Only the private working pose is changed; the caller's pose is changed only by Refine.
        ApplyEulerAngles(parameters, workingPose);
        return ComputeCost(workingPose);
    }

    public void ApplyEulerAngles(double[] parameters, Pose3D pose)
    {
        float scale = 1f;
        EulerAngles123 eulerAngles = default(EulerAngles123);
        // A default EulerAngles123 starts at zero, and scale is 1, so each angle equals its
        // parameter.
        eulerAngles.RXDegrees += scale * (float)parameters[0];
        eulerAngles.RYDegrees += scale * (float)parameters[1];
        eulerAngles.RZDegrees += scale * (float)parameters[2];
        float radians = MathHelper.ToRadians(scale * (float)parameters[3]);
        Quaternion quaternion = Quaternion.CreateFromAxisAngle(childAxis, radians);
        quaternion.Normalize();
        // The parent gets the Euler offset multiplied onto its initial rotation. The child is
        // turned about childAxis, so parameters {0,0,0,90} leave the parent as it started and turn
        // the child 90 degrees.
        pose.Rotations[limb.ParentBone.Index] = eulerAngles.ToQuaternion() * initialPose.Rotations[limb.ParentBone.Index];
        pose.Rotations[limb.ChildBone.Index] = quaternion * initialPose.Rotations[limb.ChildBone.Index];
    }

    public void Refine(Pose3D pose)
    {
        ApplyEulerAngles(GetParameters(), pose);
    }

    private double ComputeCost(Pose3D pose)
    {
        // Only bones whose indices run from the parent to the end bone are refreshed. Other bones
        // keep the transforms from the constructor, since only the parent and child rotations
        // change.
        for (int i = limb.ParentBone.Index; i <= limb.EndBone.Index; i++)
        {
            Character3D.CopyAbsoluteBoneTransform(workingPose, absoluteTransforms, character.Bones[i]);
        }
        Vector3 endpoint = limb.GetEndpoint(absoluteTransforms);
        double distance = Length(endpoint - targetPosition);
        // For example, an endpoint 0.5 away costs 0.25. A twist error of 2 then adds 0.1 × 4 =
        // 0.4.
        double cost = distance * distance;
        if (limb.ParentBone.Limit != null)
        {
            float twist = limb.ParentBone.Limit.GetTwist(workingPose.Rotations[limb.ParentBone.Index]);
            double twistError = Math.Abs(twist - targetTwist);
            cost += 0.1 * twistError * twistError;
            double costOfRotation = limb.ParentBone.Limit.GetCostOfRotation(workingPose.Rotations[limb.ParentBone.Index]);
            cost += 1.0 * costOfRotation * costOfRotation;
        }
        if (limb.ChildBone.Limit != null)
        {
            double costOfRotation2 = limb.ChildBone.Limit.GetCostOfRotation(workingPose.Rotations[limb.ChildBone.Index]);
            cost += 1.0 * costOfRotation2 * costOfRotation2;
        }
        // The parent and child bones are each tested against four torso bones. The summed hits are
        // scaled by 0.1.
        double chestHit = ComputeIntersection(character.Chest);
        double middleSpineHit = ComputeIntersection(character.MiddleSpine);
        double lowerSpineHit = ComputeIntersection(character.LowerSpine);
        double rootHit = ComputeIntersection(character.Root);
        cost += 0.1 * (chestHit + middleSpineHit + lowerSpineHit + rootHit);
        return cost;
    }

    private float ComputeIntersection(Bone3D bone)
    {
        float childHit = limb.ChildBone.Intersect(bone, absoluteTransforms);
        float parentHit = limb.ParentBone.Intersect(bone, absoluteTransforms);
        return childHit + parentHit;
    }

    private double LengthSquared(Vector3 vector)
    {
        double x = vector.X;
        double y = vector.Y;
        double z = vector.Z;
        return x * x + y * y + z * z;
    }

    private double Length(Vector3 vector)
    {
        return Math.Sqrt(LengthSquared(vector));
    }

    public static void Optimize(Limb3D limb, Vector3 targetPosition, float targetTwist, Pose3D pose)
    {
        Stopwatch stopwatch = new Stopwatch();
        stopwatch.Start();
        LimbPoseOptimizer target = new LimbPoseOptimizer(limb, targetPosition, targetTwist, pose);
        NelderMeadOptimizer optimizer = new NelderMeadOptimizer(target, 30);
        // The search starts from all-zero offsets, that is, from the pose exactly as passed in.
        DoubleVector doubleVector = new DoubleVector(target.GetDimension(), 0.0);
        optimizer.SetZeroStep(1.0);
        optimizer.MinimizeFrom(doubleVector);
        // This writes the optimizer's parameters into the caller's pose in place, changing only
        // the parent and child rotations.
        target.Refine(pose);
        stopwatch.Stop();
    }
}
