/*
 * Searches for a new joint position and twist for a limb that keep its bones close to a base pose
 * while its endpoint stays near where the base pose put it. LimbPoseOptimizer2 is the objective:
 * its four parameters are offsets from a stored starting point, and each evaluation sets the limb
 * on a scratch pose and scores it. Solve runs a differential evolution search, then Refine
 * restarts it twice around the best point with narrower ranges.
 */
using System;
using telriNor.CharacterAnimation;
using Microsoft.Xna.Framework;

internal sealed class LimbPoseOptimizer2 : ObjectiveFunction
{
    private Limb3D limb;
    private Character3D character;
    private Pose3D basePose;
    private Pose3D probePose;
    private Matrix[] matrixPalette;
    private Vector3 targetAbsPos;
    /// <summary>
    /// Starting joint position that parameters 0 to 2 are added to. The constructor sets it to the
    /// limb's current endpoint unless initial values are given.
    /// </summary>
    private Vector3 result;
    private float resultTwist;
    /// <summary>
    /// Scratch absolute matrices, rewritten on each evaluation for the limb's three bones. The
    /// other entries keep the base pose's values from the constructor.
    /// </summary>
    private Matrix[] tempMatrixPalette;

    private TimeSpan optimizationTime = TimeSpan.Zero;

    public LimbPoseOptimizer2(Limb3D limbToOptimizeFor, Pose3D poseToModify)
    {
        // All four parameters start at zero, so the first decoded point is exactly the stored
        // result and twist.
        SetParameters(new double[GetDimension()]);
        limb = limbToOptimizeFor;
        basePose = poseToModify.Clone();

        character = limbToOptimizeFor.ParentBone.Character;

        probePose = poseToModify.Clone();
        // matrixPalette is computed once from the unmodified pose and reused for every limb.Set
        // call.
        matrixPalette = character.ToAbsolutePose(poseToModify);

        targetAbsPos = limbToOptimizeFor.GetEndpoint(matrixPalette);

        tempMatrixPalette = character.ToAbsolutePose(poseToModify);

        result = targetAbsPos;
        resultTwist = limbToOptimizeFor.GetTwistInRadians(probePose, matrixPalette);
    }

    public LimbPoseOptimizer2(Limb3D limbToOptimizeFor, Pose3D poseToModify, Vector3 initialValues, float initialTwist)
        : this(limbToOptimizeFor, poseToModify)
    {
        result = initialValues;
        resultTwist = initialTwist;
    }

    #region Implementation of ObjectiveFunction

    public override int GetDimension()
    {
        return 4;
    }

    public override bool IsDifferentialAvailable()
    {
        return false;
    }

    public override double Evaluate(double[] evaluateAt)
    {
        Vector3 internalResult;
        float internalResultTwist;

        DecodeParameters(evaluateAt, out internalResult, out internalResultTwist);
        return ComputeFunction(internalResult, internalResultTwist);
    }

    /// <summary>
    /// Position offsets are used as given, while the twist offset is multiplied by 10. For example,
    /// parameters (0.5, 0, 0, 0.01) with result (1,2,3) and twist 0.2 decode to (1.5,2,3) and 0.3.
    /// </summary>
    public void DecodeParameters(double[] evaluateAt, out Vector3 resultPosition, out float resultTwist)
    {
        resultPosition = this.result;
        resultPosition.X += 1.0f*(float)evaluateAt[0];
        resultPosition.Y += 1.0f*(float)evaluateAt[1];
        resultPosition.Z += 1.0f*(float)evaluateAt[2];

        resultTwist = this.resultTwist + 10.0f*(float)evaluateAt[3];
    }

    public void GetBestSolution(out Vector3 result, out float resultTwist)
    {
        DecodeParameters(GetParameters(), out result, out resultTwist);
    }

    #endregion

    #region Dealing with parameterization

    /// <summary>
    /// The score is the squared rotation change of the parent and child bones plus 0.01 times the
    /// endpoint's distance from the target. A parent bone turned by 0.1 rad with the endpoint 1
    /// unit off scores 0.01 + 0.01 = 0.02.
    /// </summary>
    private double ComputeFunction(Vector3 result, float resultTwist)
    {
        // Optimize
        limb.Set(result, resultTwist, probePose, matrixPalette);

        // Compute score
        double distanceErrorParent = computeError(basePose.Rotations[limb.ParentBone.Index],
                                                  probePose.Rotations[limb.ParentBone.Index]);
        double distanceErrorChild = computeError(basePose.Rotations[limb.ChildBone.Index],
                                                 probePose.Rotations[limb.ChildBone.Index]);
        double score = distanceErrorParent + distanceErrorChild;

        // Each call multiplies by its parent's entry in tempMatrixPalette, so the order matters
        // when one bone is the parent of the next.
        computeAbsoluteTransform(limb.ParentBone);
        computeAbsoluteTransform(limb.ChildBone);
        computeAbsoluteTransform(limb.EndBone);
        Vector3 absolutePos = limb.GetEndpoint(tempMatrixPalette);
        Vector3 absoluteDifference = absolutePos - targetAbsPos;
        double featureErrorAbsolutePos = 0.01f * absoluteDifference.Length();
        score += featureErrorAbsolutePos;

        return score;
    }

    /// <summary>
    /// Rebuilds one bone's absolute matrix in place from the probe rotation and the bone offset,
    /// then multiplies it by the parent's absolute matrix. The bone must have a parent.
    /// </summary>
    private void computeAbsoluteTransform(Bone3D bone3D)
    {
        // Uses the preallocated palette to avoid repeated garbage collection.
        Matrix.CreateFromQuaternion(ref probePose.Rotations[bone3D.Index], out tempMatrixPalette[bone3D.Index]);
        tempMatrixPalette[bone3D.Index].Translation = bone3D.Offset;
        Matrix.Multiply(ref tempMatrixPalette[bone3D.Index], ref tempMatrixPalette[bone3D.Parent.Index], out tempMatrixPalette[bone3D.Index]);
    }

    private double computeError(Quaternion baseQuat, Quaternion probeQuat)
    {
        return SplineSmoother.GetShortestSquaredAngleBetween(baseQuat, probeQuat);
    }

    #endregion

    public static void Solve(
        Limb3D limbToWorkOn,
        Pose3D basePose,
        out Vector3 newJointPosition,
        out float newTwist)
    {
        // Optim: Timing
        System.Diagnostics.Stopwatch stopwatch = new System.Diagnostics.Stopwatch();
        stopwatch.Start();

        LimbPoseOptimizer2 optimProblem = new LimbPoseOptimizer2(limbToWorkOn, basePose);

        OptimizationProblem algo = new ObjectiveAdapter(optimProblem, 80);

        // The search range is 0.001 around the starting point, and the population size comes from
        // the adapter, which was created with 80.
        DifferentialEvolutionSolver engine = new DifferentialEvolutionSolver(algo, new DifferentialEvolutionOperator());
        engine.range = 0.001;
        engine.populationSize = algo.GetSampleCount();
        engine.crossoverRate = 0.8;
        engine.mutationFactor = 0.9;

        // Thirty rounds of the solver. The outputs are read from the objective's parameters after
        // each round and once more after the loop.
        for (int iter = 0; iter < 30; iter++)
        {
            engine.Solve();

            optimProblem.GetBestSolution(out newJointPosition, out newTwist);
        }
        optimProblem.GetBestSolution(out newJointPosition, out newTwist);

        // Each refine starts a new search centred on the current answer with a tenfold smaller
        // range, first 0.0001 and then 0.00001.
        Refine(limbToWorkOn, basePose, ref newJointPosition, ref newTwist, 0.0001);
        Refine(limbToWorkOn, basePose, ref newJointPosition, ref newTwist, 0.00001);

        stopwatch.Stop();
        optimProblem.optimizationTime = stopwatch.Elapsed;
    }
    public static void Refine(
        Limb3D limbToWorkOn,
        Pose3D basePose,
        ref Vector3 newJointPosition,
        ref float newTwist, double tolerance)
    {
        // The given position and twist become the base that zero parameters decode to, so the
        // search explores small offsets around them.
        LimbPoseOptimizer2 optimProblem = new LimbPoseOptimizer2(limbToWorkOn, basePose, newJointPosition, newTwist);

        OptimizationProblem algo = new ObjectiveAdapter(optimProblem, 80);
        DifferentialEvolutionSolver engine = new DifferentialEvolutionSolver(algo, new DifferentialEvolutionOperator());

        engine.range = tolerance;
        engine.populationSize = algo.GetSampleCount();
        engine.crossoverRate = 0.8;
        engine.mutationFactor = 0.9;

        for (int iter = 0; iter < 30; iter++)
        {
            engine.Solve();
        }
        optimProblem.GetBestSolution(out newJointPosition, out newTwist);
    }
}
