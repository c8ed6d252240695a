/*
 * Searches for the pose of the second camera relative to the first for a differential evolution
 * solver. It scores each candidate by reprojection error and by how far the first camera sits from
 * the point where both cameras' centre rays meet. Six parameters describe a candidate: three
 * position offsets and a rotation vector, both measured from a snapshot of the second camera taken
 * at construction. Evaluate writes every candidate straight into the project's second camera and
 * recomputes calibration frame positions, so the search changes the project. Calibrate writes the
 * solver's current parameters back the same way and retriangulates every frame that has points.
 */
using System;
using telriNor.MotionCapture;
using Microsoft.Xna.Framework;
using telriNor;
using telriNor.Optics;

internal sealed class CameraCalibrationObjective : OptimizationProblem
{
    protected Project Project;
    /// <summary>
    /// Generation number last reported by the solver in Evaluate; IsMaximizing reads it.
    /// </summary>
    private int _generation;
    /// <summary>
    /// Pose that every candidate is measured from; a zero parameter vector reproduces it exactly.
    /// </summary>
    public Camera BaseCamera;
    /// <summary>
    /// Target for ComputeViewDistance, copied once from the project's calibration header.
    /// </summary>
    private float _distanceToOrigin;
    protected int FirstCameraIndex;
    protected int SecondCameraIndex;
    protected float PositionScale;
    protected float RotationScale;

    public CameraCalibrationObjective(Project project, int firstCameraIndex, int secondCameraIndex, float positionScale, float rotationScale)
    {
        Project = project;
        FirstCameraIndex = firstCameraIndex;
        SecondCameraIndex = secondCameraIndex;
        PositionScale = positionScale;
        RotationScale = rotationScale;
        // Cloned before any candidate is applied, so later writes to the live camera do not move
        // the reference pose.
        BaseCamera = project.Cameras[secondCameraIndex].Clone();
        // Starts the search at six zeros, which ApplyCameraPose maps to no offset and identity
        // rotation.
        SetParameters(new double[GetParameterCount()]);
        _distanceToOrigin = project.CalibrationHeader.DistanceFromCamera0ToOrigin;
    }

    public override int GetParameterCount()
    {
        return 6;
    }

    public override int GetSampleCount()
    {
        // Ten samples per parameter, so 60 candidates per generation.
        return GetParameterCount() * 10;
    }

    public override bool IsMaximizing()
    {
        // Reports minimizing until the solver reaches generation 500, and maximizing from then on.
        if (_generation >= 500)
        {
            return true;
        }
        return false;
    }

    public void Calibrate()
    {
        // After a search the live camera still holds the last evaluated candidate, so the chosen
        // parameters are reapplied before retriangulating.
        ApplyCameraPose(GetParameters(), Project.Cameras[SecondCameraIndex]);
        UpdateCalibrationPoints();
    }

    private void UpdateCalibrationPoints()
    {
        for (int i = 0; i < Project.CalibrationFrames.Length; i++)
        {
            // Unlike ComputeCost, this covers every frame with points, regardless of the region of
            // interest or IsActive.
            if (Project.CalibrationFrames[i].Points != null)
            {
                Project.CalibrationFrames[i].Position = CameraCalibrator.Triangulate(i, Project, FirstCameraIndex, SecondCameraIndex);
            }
        }
    }

    public override double[] Evaluate(DifferentialEvolutionSolver solver, double[][] X)
    {
        _generation = solver.GetGenerationCount();
        var values = new double[GetSampleCount()];
        for (int i = 0; i < GetSampleCount(); i++)
        {
            // Each row of X is one candidate; X needs at least GetSampleCount rows of six values.
            ApplyCameraPose(X[i], Project.Cameras[SecondCameraIndex]);
            values[i] = ComputeCost();
        }
        return values;
    }

    protected void ApplyCameraPose(double[] parameters, Camera camera)
    {
        int index = 0;
        // The first three parameters, times PositionScale, offset the base position; for example
        // (1, 0, 0) with scale 0.1 moves it 0.1 along X.
        Vector3 offset = PositionScale * new Vector3((float)parameters[index++], (float)parameters[index++], (float)parameters[index++]);
        camera.Position = BaseCamera.Position + offset;
        Vector3 axis = new Vector3((float)parameters[index++], (float)parameters[index++], (float)parameters[index++]);
        float length = axis.Length();
        // The vector's direction is the axis and its length times RotationScale is the angle: (0,
        // 0, 2) with scale 0.05 turns 0.1 radians about Z.
        float angle = RotationScale * length;
        axis.Normalize();
        Quaternion rotation = Quaternion.CreateFromAxisAngle(axis, angle);
        // Normalizing a zero vector gives non-finite components, so a near-zero rotation vector is
        // replaced by identity.
        if (length < VectorMath.Epsilon)
        {
            rotation = Quaternion.Identity;
        }
        rotation.Normalize();
        // Composed with the base rotation, not the camera's current one, so successive candidates
        // never accumulate.
        camera.Rotation = rotation * BaseCamera.Rotation;
    }

    private double ComputeCost()
    {
        double sum = 0;
        double count = 0;
        // The region is half-open: BeginFrame is scored, EndFrame is not.
        for (int frame = Project.RegionOfInterest.BeginFrame; frame < Project.RegionOfInterest.EndFrame; frame++)
        {
            if (Project.CalibrationFrames[frame].Points != null)
            {
                // Runs for every frame with points, so inactive frames still get their Position
                // updated even though only active ones are counted.
                double frameError = ComputeFrameError(frame);
                if (Project.CalibrationFrames[frame].IsActive)
                {
                    sum += frameError;
                    count++;
                }
            }
        }
        // Mean over the counted frames; frame errors of 4 and 6 give 5.
        sum /= count;
        float distance = ComputeViewDistance(Project.Cameras[FirstCameraIndex], Project.Cameras[SecondCameraIndex]);
        double distanceError = Math.Abs(_distanceToOrigin - distance);
        // The distance mismatch is weighted by 100: a view distance of 2.3 against a target of 2.0
        // adds 30, making the example cost 35.
        sum += distanceError * 100;
        return sum;
    }

    private double ComputeFrameError(int frame)
    {
        Vector3 first, second;
        CameraCalibrator.TriangulateClosestPoints(frame, Project, FirstCameraIndex, SecondCameraIndex, out first, out second);
        // The midpoint of the two closest ray points becomes the frame's position before either
        // camera's error is measured.
        Project.CalibrationFrames[frame].Position = (first + second) / 2f;
        double firstError = CameraCalibrator.GetFrameError(frame, Project, FirstCameraIndex);
        double secondError = CameraCalibrator.GetFrameError(frame, Project, SecondCameraIndex);
        // Each camera's error is squared and the two are summed, so errors of 1 and 2 give 5.
        return firstError * firstError + secondError * secondError;
    }

    public static float ComputeViewDistance(Camera first, Camera second)
    {
        // Integer division picks the centre pixel, so a width of 1921 gives 960.
        Vector3 firstDirection = CameraCalibrator.UnprojectPoint(new Vector2((float)(first.ResolutionWidth / 2), (float)(first.ResolutionHeight / 2)), first);
        Ray firstRay = new Ray(first.Position, firstDirection);
        Vector3 secondDirection = CameraCalibrator.UnprojectPoint(new Vector2((float)(second.ResolutionWidth / 2), (float)(second.ResolutionHeight / 2)), second);
        Ray secondRay = new Ray(second.Position, secondDirection);
        Vector3 point = new Vector3(0f, 0f, 0f);
        CameraCalibrator.TriangulateMidpoint(firstRay, secondRay, out point);
        // Distance from the first camera to where the two centre rays pass closest; ComputeCost
        // compares it with the header distance.
        return (first.Position - point).Length();
    }

    public double ComputeResidual(float threshold)
    {
        // Delegates to the calibrator's inlier ratio for the current camera poses at the given
        // threshold.
        return CameraCalibrator.ComputeInlierRatio(Project, FirstCameraIndex, SecondCameraIndex, threshold);
    }
}
