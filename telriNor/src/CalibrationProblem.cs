using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.MotionCapture;
using telriNor.Optics;

/// <summary>
/// Fits the poses of the optimizable cameras to the calibration markers. Each camera gets six
/// parameters: a position offset and a yaw/pitch/roll offset from its pose at construction, scaled
/// by the two range deltas. A candidate scores the squared reprojection error of the markers,
/// triangulated with the candidate cameras, over the active frames of the region of interest, plus
/// the camera penalties.
/// </summary>
internal class CalibrationProblem : OptimizationProblem
{
    protected float cameraPositionOptimizationRangeDelta = 0.5f;
    protected float cameraOrientationOptimizationRangeDelta = 0.2f;
    protected readonly int[] optimizableCameraIndices;
    protected readonly Project database;
    /// <summary>
    /// The cameras as they were at construction; parameters are offsets from these.
    /// </summary>
    protected readonly Camera[] capturingCameras;
    private readonly CameraCalibrator triangulator;
    private int[] activeFrames;

    public CalibrationProblem(Project project, GraphicsDevice graphicsDevice, int[] cameraIndices)
    {
        this.database = project;
        this.optimizableCameraIndices = cameraIndices;
        this.capturingCameras = project.Cameras.Select(c => c.Clone()).ToArray();
        this.triangulator = new CameraCalibrator(project, cameraIndices);
        SetParameters(new double[GetParameterCount()]);
        RefreshActiveFrames();
    }

    /// <summary>
    /// Takes the frames of the region of interest that have markers and are active; call again
    /// after the frames' IsActive flags change.
    /// </summary>
    public void RefreshActiveFrames()
    {
        CalibrationFrame[] frames = this.database.CalibrationFrames;
        int end = Math.Min(this.database.RegionOfInterest.EndFrame, frames.Length);
        this.activeFrames = Enumerable.Range(this.database.RegionOfInterest.BeginFrame, Math.Max(0, end - this.database.RegionOfInterest.BeginFrame))
            .Where(f => frames[f].Points != null && frames[f].IsActive).ToArray();
    }

    /// <summary>
    /// The number of parameters.
    /// </summary>
    public virtual int ActiveCameraCount()
    {
        return 6 * this.optimizableCameraIndices.Length;
    }

    public override int GetParameterCount()
    {
        return ActiveCameraCount();
    }

    public override int GetSampleCount()
    {
        return Math.Max(64, 10 * GetParameterCount());
    }

    public int GetPopulationSize()
    {
        return GetSampleCount();
    }

    public override bool IsMaximizing()
    {
        return false;
    }

    public void ApplyBestSolution()
    {
        ApplyParameters(GetParameters());
    }

    public override double[] Evaluate(DifferentialEvolutionSolver solver, double[][] alternatives)
    {
        var scores = new double[GetSampleCount()];
        for (int i = 0; i < scores.Length; i++)
        {
            ApplyParameters(alternatives[i]);
            scores[i] = ReprojectionError();
            foreach (int c in this.optimizableCameraIndices)
                scores[i] += CameraPenalty(this.database.Cameras[c]);
        }
        return scores;
    }

    protected virtual void ApplyParameters(double[] parameters)
    {
        for (int i = 0; i < this.optimizableCameraIndices.Length; i++)
        {
            int c = this.optimizableCameraIndices[i];
            int p = 6 * i;
            float d = this.cameraOrientationOptimizationRangeDelta;
            this.database.Cameras[c].Position = this.capturingCameras[c].Position +
                new Vector3((float)parameters[p], (float)parameters[p + 1], (float)parameters[p + 2]) * this.cameraPositionOptimizationRangeDelta;
            this.database.Cameras[c].Rotation = Quaternion.CreateFromYawPitchRoll(
                (float)parameters[p + 3] * d, (float)parameters[p + 4] * d, (float)parameters[p + 5] * d) * this.capturingCameras[c].Rotation;
        }
    }

    protected virtual double CameraPenalty(Camera camera)
    {
        return 0;
    }

    private double ReprojectionError()
    {
        double error = 0;
        CalibrationFrame[] frames = this.database.CalibrationFrames;
        foreach (int f in this.activeFrames)
        {
            this.triangulator.CalibrateFrameByPairs(f);
            foreach (int c in this.optimizableCameraIndices)
            {
                Vector3 projected = this.database.Cameras[c].Project(frames[f].Position);
                error += (new Vector2(projected.X, projected.Y) - CameraCalibrator.GetSyncedMarker(f, this.database, c)).LengthSquared();
            }
        }
        return error;
    }
}
