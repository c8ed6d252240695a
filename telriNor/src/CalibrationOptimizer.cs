/*
 * Fits the camera intrinsics and each image's pattern pose as offsets from the values held at
 * construction, with a differential evolution solver scoring batches of candidate vectors through
 * Evaluate. Each vector holds the intrinsic deltas followed by six pose values per image.
 * ApplyDefaultParameters writes the current vector back into the scene.
 */
using Microsoft.Xna.Framework;
using telriNor.Optics;

/// <summary>
/// Bundle adjustment over all images: the shared intrinsics and every image's pattern pose are
/// fitted together, scored by ReprojectionErrorEvaluator against the detected points.
/// </summary>
internal sealed class CalibrationOptimizer : OptimizationProblem
{
    public int MaxEvaluations = 500;

    private readonly CalibrationScene scene;
    private readonly ReprojectionErrorEvaluator evaluator;
    private readonly Camera baseCamera;
    private readonly Vector3[] basePositions;
    private readonly Quaternion[] baseRotations;
    private int generations;

    /// <summary>
    /// The scene must be stored first, since the counts read scene.Images. The base copies make
    /// every parameter a delta, so the all-zero start reproduces the scene as given.
    /// </summary>
    public CalibrationOptimizer(CalibrationScene scene)
    {
        this.scene = scene;
        this.evaluator = new ReprojectionErrorEvaluator(scene, GetSampleCount());
        this.baseCamera = scene.DefaultCamera.Clone();
        this.basePositions = scene.Positions.ToArray();
        this.baseRotations = scene.Rotations.ToArray();
        SetParameters(new double[GetParameterCount()]);
    }

    public override int GetParameterCount()
    {
        // With 3 images this is IntrinsicCount plus 18, and GetSampleCount is ten times that.
        return CalibrationRefiner.PoseParameters.IntrinsicCount + 6 * scene.Images.Count;
    }

    public override int GetSampleCount()
    {
        return GetParameterCount() * 10;
    }

    public override bool IsMaximizing()
    {
        return generations >= MaxEvaluations;
    }

    public override double[] Evaluate(DifferentialEvolutionSolver solver, double[][] alternatives)
    {
        generations = solver.GetGenerationCount();
        var errors = new double[GetSampleCount()];
        evaluator.EvaluateResiduals(alternatives, errors);
        return errors;
    }

    public double ComputeError(double[] parameters)
    {
        var error = new double[1];
        evaluator.EvaluateResiduals(new[] { parameters }, error);
        return error[0];
    }

    /// <summary>
    /// Writes the current parameters into the scene's camera and image poses.
    /// </summary>
    public void ApplyDefaultParameters()
    {
        // Deltas are added to the saved base values, not the current ones, so repeated calls give
        // the same result.
        double[] parameters = GetParameters();
        CalibrationRefiner.PoseParameters f = CalibrationRefiner.PoseParameters.FromVector(parameters);
        Camera camera = scene.DefaultCamera;
        camera.FieldOfView = baseCamera.FieldOfView + f.FieldOfViewDelta;
        camera.PrincipalPoint = baseCamera.PrincipalPoint + f.PrincipalPointDelta;
        camera.Skew = baseCamera.Skew + f.SkewDelta;
        camera.PixelAspectRatio = baseCamera.PixelAspectRatio + f.PixelAspectDelta;
        camera.K1 = baseCamera.K1 + f.K1Delta;
        camera.K2 = baseCamera.K2 + f.K2Delta;
        for (int i = 0; i < scene.Images.Count; i++)
        {
            // ReadPose refills f with image i's deltas; the rotation delta is multiplied on the
            // left of the base rotation.
            CalibrationRefiner.PoseParameters.ReadPose(ref f, parameters, i);
            scene.Positions[i] = basePositions[i] + f.TranslationDelta;
            scene.Rotations[i] = f.RotationDelta * baseRotations[i];
        }
        // Copied last so it reflects the intrinsics just set.
        scene.Projection = camera.Projection;
    }
}
