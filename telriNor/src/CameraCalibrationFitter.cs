/*
 * Objective function for refining the poses of a set of cameras against calibration frames. The
 * first listed camera stays fixed, and every other camera gets six parameters: a scaled
 * translation and a scaled axis-angle rotation, applied as offsets from the poses cloned at
 * construction. Evaluate writes the candidate poses into the project's cameras and reruns the
 * calibrator on each selected frame. It then sums squared reprojection errors over all cameras and
 * frames, plus a penalty that keeps the first two cameras at their original distance.
 * IsDifferentialAvailable returns false, so no gradient is offered.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.MotionCapture;
using telriNor.Optics;

internal sealed class CameraCalibrationFitter : ObjectiveFunction
{
    private int[] cameraIndices;
    private int[] frameIndices;
    private Project project;
    private readonly CameraCalibrator calibrator;
    private Camera[] initialCameras;
    private readonly float baseline;
    private Vector2[][] observedPoints;
    private Vector2[][] normalizedPoints;
    private Matrix[] normalizations;
    private float positionScale = 0.9f;
    private float rotationScale = 0.9f;

    /// <summary>
    /// Needs at least two camera indices, because the baseline is the distance between the first
    /// two initial cameras. Positions step in units of 0.9 times that baseline, so with a baseline
    /// of 2 one parameter unit moves a camera by 1.8.
    /// </summary>
    public CameraCalibrationFitter(Project project, int[] cameraIndices, int[] frameIndices)
        : base(CameraCalibrationFitter.ComputeDimension(cameraIndices))
    {
        this.cameraIndices = cameraIndices;
        this.frameIndices = frameIndices;
        this.project = project;
        this.calibrator = new CameraCalibrator(project, cameraIndices);
        this.initialCameras = new Camera[cameraIndices.Length];
        int i;
        int j;
        for (i = 0; i < cameraIndices.Length; i++)
        {
            this.initialCameras[i] = project.Cameras[cameraIndices[i]].Clone();
        }
        this.baseline = (this.initialCameras[1].Position - this.initialCameras[0].Position).Length();
        this.positionScale *= this.baseline;
        // All-zero parameters reproduce the initial poses, so the search starts there.
        this.SetParameters(new double[this.GetDimension()]);
        this.observedPoints = new Vector2[project.Cameras.Count][];
        this.normalizedPoints = new Vector2[project.Cameras.Count][];
        this.normalizations = new Matrix[project.Cameras.Count];
        int camera;
        // Observed and normalized points are gathered for every camera in the project, not only
        // the selected ones, and are indexed by project camera index.
        for (camera = 0; camera < project.Cameras.Count; camera++)
        {
            this.observedPoints[camera] = new Vector2[frameIndices.Length];
            for (j = 0; j < frameIndices.Length; j++)
            {
                ref Vector2 point = ref this.observedPoints[camera][j];
                point = project.CalibrationFrames[frameIndices[j]].Points[camera];
            }
            this.normalizedPoints[camera] = ProcrustesAligner.NormalizePoints(this.observedPoints[camera], out this.normalizations[camera]);
        }
    }

    public override int GetDimension()
    {
        return CameraCalibrationFitter.ComputeDimension(this.cameraIndices);
    }

    public override bool IsDifferentialAvailable()
    {
        return false;
    }

    /// <summary>
    /// With three cameras this gives 6 * 2 = 12 parameters; the first camera has none.
    /// </summary>
    private static int ComputeDimension(int[] indices)
    {
        int parametersPerCamera = 6;
        return parametersPerCamera * (indices.Length - 1);
    }

    /// <summary>
    /// Writes the stored parameter vector into the project's cameras, so the chosen poses stay
    /// applied.
    /// </summary>
    public void ApplyCurrentParameters()
    {
        this.ApplyVector(this.GetParameters());
    }

    /// <summary>
    /// ApplyVector changes the project's cameras first. Clones of those posed cameras then go to
    /// EvaluateCameras, which puts the clones back into the project before scoring.
    /// </summary>
    public override double Evaluate(double[] parameters)
    {
        this.ApplyVector(parameters);
        Camera[] cameras = new Camera[this.cameraIndices.Length];
        int i;
        for (i = 0; i < this.cameraIndices.Length; i++)
        {
            cameras[i] = this.project.Cameras[this.cameraIndices[i]].Clone();
        }
        double error = this.EvaluateCameras(cameras);
        double baselineError = this.BaselineError(cameras[0], cameras[1]);
        error += baselineError;
        return error;
    }

    protected void ApplyVector(double[] parameters)
    {
        int offset = 0;
        // Starts at slot 1, and ApplyCamera advances offset by six per camera, so slot i reads
        // parameters 6(i-1) through 6(i-1)+5.
        for (int i = 1; i < this.cameraIndices.Length; i++)
        {
            this.project.Cameras[this.cameraIndices[i]].Position = this.initialCameras[i].Position;
            this.project.Cameras[this.cameraIndices[i]].Rotation = this.initialCameras[i].Rotation;
            this.ApplyCamera(ref offset, parameters, i);
        }
    }

    private void ApplyCamera(ref int offset, double[] parameters, int slot)
    {
        int xIndex = offset++;
        int yIndex = offset++;
        int zIndex = offset++;
        float scale = this.positionScale;
        Vector3 translation = scale * new Vector3((float)parameters[xIndex], (float)parameters[yIndex], (float)parameters[zIndex]);
        this.project.Cameras[this.cameraIndices[slot]].Position = this.initialCameras[slot].Position + translation;
        // The rotation vector's length is the angle before scaling: (0, 0, 0.5) turns 0.45 radians
        // about the Z axis.
        Vector3 axis = new Vector3((float)parameters[offset++], (float)parameters[offset++], (float)parameters[offset++]);
        float length = axis.Length();
        float angle = this.rotationScale * length;
        axis.Normalize();
        Quaternion delta = Quaternion.CreateFromAxisAngle(axis, angle);
        // Below epsilon the normalized axis is meaningless, so the rotation is forced to identity.
        if (length < VectorMath.Epsilon)
        {
            delta = Quaternion.Identity;
        }
        delta.Normalize();
        // The delta is composed with the initial rotation rather than the current one, so every
        // evaluation starts from the same base pose.
        Quaternion rotation = delta * this.initialCameras[slot].Rotation;
        rotation.Normalize();
        this.project.Cameras[this.cameraIndices[slot]].Rotation = rotation;
    }

    protected double BaselineError(Camera first, Camera second)
    {
        // Squared deviation from the initial baseline: a baseline of 2 and a distance of 1.5 give
        // 0.25.
        float distance = (first.Position - second.Position).Length();
        float difference = this.baseline - distance;
        double squared = (double)(difference * difference);
        return squared * 1;
    }

    private double EvaluateCameras(Camera[] cameras)
    {
        int i;
        for (i = 0; i < this.cameraIndices.Length; i++)
        {
            this.project.Cameras[this.cameraIndices[i]] = cameras[i];
        }
        double total = 0;
        for (int j = 0; j < this.frameIndices.Length; j++)
        {
            // The calibrator runs before the frame's error is read, so the world point used in
            // FrameError reflects the calibrator's result for the current candidate cameras.
            this.calibrator.CalibrateFrameByPairs(this.frameIndices[j]);
            total += this.FrameError(this.frameIndices[j]);
        }
        return total;
    }

    private double FrameError(int frame)
    {
        double total = 0;
        for (int i = 0; i < this.cameraIndices.Length; i++)
        {
            double error = this.ProjectionError(frame, this.project, this.cameraIndices[i]);
            total += error;
        }
        return total;
    }

    private double ProjectionError(int frame, Project source, int camera)
    {
        Vector3 worldPoint = source.CalibrationFrames[frame].Position;
        Vector2 observed = source.CalibrationFrames[frame].Points[camera];
        return this.ReprojectionError(worldPoint, camera, observed);
    }

    private double ReprojectionError(Vector3 worldPoint, int camera, Vector2 observed)
    {
        // Only the projected X and Y are compared with the observed image point, and the error is
        // the squared distance between them.
        Vector3 projected = this.project.Cameras[camera].Project(worldPoint);
        Vector2 screenPoint = new Vector2(projected.X, projected.Y);
        Vector2 difference = screenPoint - observed;
        double error = difference.LengthSquared();
        return error;
    }

    private double NormalizedReprojectionError(Vector3 worldPoint, int camera, Vector2 observed)
    {
        Matrix normalization = this.normalizations[camera];
        Vector2 normalizedObserved = ProcrustesAligner.TransformPoint(observed, normalization);
        Vector3 projected = this.project.Cameras[camera].Project(worldPoint);
        Vector2 screenPoint = new Vector2(projected.X, projected.Y);
        Vector2 normalizedProjected = ProcrustesAligner.TransformPoint(screenPoint, normalization);
        Vector2 difference = normalizedProjected - normalizedObserved;
        double error = difference.LengthSquared();
        return error;
    }
}
