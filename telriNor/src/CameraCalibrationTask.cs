/*
 * Runs a repeated camera calibration as a step driven by the dispatcher. Start snapshots every
 * camera's pose. ProcessCalibration then runs once per dispatcher callback: each round resets the
 * cameras to that snapshot, builds a fresh CameraCalibrationSolver and keeps the solver with the
 * highest GetCost. After 1000 rounds or a cancellation, OnCompleted restores the kept solver's
 * result, rescales the selected cameras back to the starting baseline length and clears the dirty
 * flags on the calibration frames. indices must hold at least two camera indices, and the first
 * one is the reference camera.
 */
using telriNor.MotionCapture;
using telriNor.Optics;
using Microsoft.Xna.Framework;

internal sealed class CameraCalibrationTask : ProcessingStep
{
    private readonly Project project;
    private readonly Camera[] bakedCameras;
    private readonly CharacterModel model;
    private readonly int[] indices;
    /// <summary>
    /// Three cameras take part when more than two indices are given, otherwise two;
    /// RescaleToBaseline moves the cameras at indices[1] through indices[checkingCount - 1].
    /// </summary>
    private readonly int checkingCount;
    private readonly float trustCoefficient;
    /// <summary>
    /// Distance between the first two selected cameras at Start, used at the end to undo any change
    /// of scale from calibration.
    /// </summary>
    private float baselineLength;
    private int repeatCount;
    private CameraCalibrationSolver optimizer;
    private double maxScore;

    public CameraCalibrationTask(Project prj, CharacterModel pd, int[] idx, float trustCoefficient)
    {
        project = prj;
        model = pd;
        this.trustCoefficient = trustCoefficient;

        indices = idx;

        bakedCameras = new Camera[prj.Cameras.Count];

        checkingCount = (indices.Length > 2) ? 3 : 2;
    }

    public override void Start()
    {
        int index;
        for (index = 0; index < project.Cameras.Count; index++)
        {
            // Sync delay is zeroed before cloning, so the snapshot also carries a zero delay.
            project.Cameras[index].SyncDelay = 0f;
            bakedCameras[index] = project.Cameras[index].Clone();
        }
        Camera camera = bakedCameras[indices[0]];
        Camera camera2 = bakedCameras[indices[1]];
        baselineLength = (camera2.Position - camera.Position).Length();
        model.ProgressIndicator.SetEnabled(true);
        repeatCount = 0;
        // Starting at double.MinValue lets the first solver whose cost is above it become the kept
        // one.
        maxScore = double.MinValue;
        optimizer = null;
        InvokeOnDispatcher(new Callback(ProcessCalibration));
    }

    private void ProcessCalibration()
    {
        if (!IsCancelled)
        {
            repeatCount++;
            // Resetting to the snapshot first makes every round's solver start from the same
            // camera poses rather than from the previous round's result.
            BakeCameras();
            CameraCalibrationSolver optimizer = new CameraCalibrationSolver(project, indices, checkingCount, trustCoefficient);
            double score = optimizer.GetCost();
            if (score > maxScore)
            {
                maxScore = score;
                this.optimizer = optimizer;
            }
            // The new solver may have moved the cameras, so they are reset again before the kept
            // solver's state is restored and shown.
            BakeCameras();
            if (this.optimizer != null)
            {
                this.optimizer.RestoreCameras();
                this.optimizer.PrepareErrorModel();
            }
            optimizer.ClearCalibrationFlags();
            model.OnCameraChanged();
            model.RepaintAndPresent();
        }
        // Rescheduling one round per callback, instead of looping here, lets a cancellation be
        // seen between rounds; 1000 is the round cap.
        if (!IsCancelled && repeatCount < 1000)
        {
            InvokeOnDispatcher(new Callback(ProcessCalibration));
            return;
        }
        InvokeOnDispatcher(new Callback(OnCompleted));
    }

    protected override void OnCompleted()
    {
        BakeCameras();
        if (this.optimizer != null)
        {
            this.optimizer.RestoreCameras();
            RescaleToBaseline();
            this.optimizer.PrepareErrorModel();
            this.optimizer.ClearCalibrationFlags();
            CameraCalibrator.AllocateCameraResults(this.project);
        }
        for (int i = 0; i < project.CalibrationFrames.Length; i++)
        {
            project.CalibrationFrames[i].Dirty = false;
        }
        model.ProgressIndicator.SetEnabled(false);
        model.OnCameraChanged();
        model.RepaintAndPresent();
        base.OnCompleted();
    }

    private void BakeCameras()
    {
        for (int i = 0; i < project.Cameras.Count; i++)
        {
            project.Cameras[i].Position = bakedCameras[i].Position;
            project.Cameras[i].Rotation = bakedCameras[i].Rotation;
        }
    }

    private void RescaleToBaseline()
    {
        Camera camera = project.Cameras[indices[0]];
        Camera camera2 = project.Cameras[indices[1]];
        float currentBaseline = (camera2.Position - camera.Position).Length();
        // Example: a baseline of 2.0 at Start and 4.0 now give a ratio of 0.5, so a camera 4 units
        // from the reference camera is pulled in to 2 units along the same direction.
        float ratio = baselineLength / currentBaseline;
        for (int i = 1; i < checkingCount; i++)
        {
            Camera camera3 = project.Cameras[indices[i]];
            Vector3 vector = camera3.Position - camera.Position;
            vector *= ratio;
            Vector3 vector2 = camera.Position + vector;
            camera3.Position = vector2;
        }
    }
}
