/*
 * Scores and solves a one-parameter correction to a single bone's rotation. A subclass turns the
 * scalar into a rotation, which is composed onto the bone's rotation from a saved reference pose
 * and written into the live pose. The bone and its first child are then placed again in world
 * space. The cost adds a heavy penalty when the child joint drops below a height limit and a light
 * penalty for how far the child offset has turned from its bind-pose direction. RunOptimization
 * minimizes this with Nelder-Mead starting from zero.
 */
using System;
using Microsoft.Xna.Framework;
using telriNor.CharacterAnimation;
using telriNor.Optimization;

internal abstract class BoneCollisionCost : ObjectiveFunction
{
    protected Character3D Character;
    protected Bone3D Bone;
    protected Pose3D CurrentPose;
    protected Pose3D ReferencePose;
    protected Matrix[] AbsolutePoseMatrices;
    protected Vector3 RestOffset;
    protected abstract Quaternion ComputeRotation(float value);
    protected abstract float GetMin(Bone3D bone);

    public BoneCollisionCost(Bone3D bone, Pose3D pose)
    {
        this.Bone = bone;
        this.CurrentPose = pose;
        Character = bone.Character;
        SetParameters(new double[GetDimension()]);
        // The clone keeps the starting rotation fixed, so each evaluation replaces the live
        // rotation instead of stacking onto the previous trial.
        ReferencePose = pose.Clone();
        Quaternion rotation = Character.BindPose.Rotations[bone.Index];
        RestOffset = Vector3.Transform(bone.Children[0].Offset, rotation);
        // World matrices are built once from the reference pose; each evaluation only rewrites the
        // bone and its first child, so every other joint stays where the reference pose put it.
        AbsolutePoseMatrices = Character.ToAbsolutePose(ReferencePose);
    }
    public override int GetDimension()
    {
        return 1;
    }
    public override bool IsDifferentialAvailable()
    {
        return false;
    }

    protected virtual double ContraintWeight()
    {
        return 10;
    }

    public override double Evaluate(double[] variables)
    {
        return ComputeCost((float)variables[0]);
    }
    double ComputeCost(float value) {
        ApplyChange(value);
        SetTransformation(Bone, CurrentPose.Rotations[Bone.Index], AbsolutePoseMatrices);
        // The bone must be updated before its child, because the child multiplies by its parent's
        // freshly written world matrix.
        SetTransformation(Bone.Children[0], CurrentPose.Rotations[Bone.Children[0].Index], AbsolutePoseMatrices);
        double cost = 0;
        cost += HeuristicParentCollisionContraint();
        cost += HeuristicChildCollisionConstraint(value, CurrentPose.Rotations[Bone.Index]);
        return cost;
    }
    void ApplyChange(float value)
    {
        Quaternion temp = ComputeRotation(value);
        temp.Normalize();
        CurrentPose.Rotations[Bone.Index] = temp * ReferencePose.Rotations[Bone.Index];
    }

    static void SetTransformation(Bone3D bone3D, Quaternion rotation, Matrix[] absolutePose)
    {
        absolutePose[bone3D.Index] = Matrix.CreateFromQuaternion(rotation);
        absolutePose[bone3D.Index].Translation = bone3D.Offset;
        absolutePose[bone3D.Index] *= absolutePose[bone3D.Parent.Index];
    }

    double HeuristicParentCollisionContraint() {
        Vector3 p0 = Vector3.Transform(Bone.CollisionObjects[0].StartPoint, AbsolutePoseMatrices[Bone.Index]);
        // Example: a start point at world Y 0.3 and a radius of 0.5 give a limit of 0.3; a child
        // joint at Y 0.1 then costs (0.3 - 0.1) * 10 = 2.
        float limitY = Math.Min(p0.Y, Bone.CollisionObjects[0].Radius);
        Vector3 pos = AbsolutePoseMatrices[Bone.Children[0].Index].Translation;
        double cost = 0;
        if (pos.Y<limitY)
            cost+=(limitY - pos.Y)*10d;
        return cost;
    }
    double HeuristicChildCollisionConstraint(float value, Quaternion rotation)
    {
        var offset = Vector3.Transform(Bone.Children[0].Offset, rotation);
        double weight = .1;
        Vector3 diff = offset - RestOffset;
        return weight * diff.Length();
    }
    public static void RunOptimization(BoneCollisionCost constraint)
    {
        NelderMeadOptimizer optimizer = new NelderMeadOptimizer(constraint, 10);
        DoubleVector initPoint = new DoubleVector(constraint.GetDimension(), 0);
        optimizer.SetZeroStep(0.1);
        optimizer.MinimizeFrom(initPoint);
        // Applies the value held in the objective's parameters again, so the live pose ends at
        // that rotation and not at the last trial evaluated.
        constraint.ApplyChange((float)constraint.GetParameters()[0]);
    }
}
