/*
 * Builds the ordered list of calibration stages for a project's cameras and times the whole run.
 * The constructor first records camera 0's distance from the origin in the calibration header,
 * zeroes every camera's sync delay and resets frame statistics. It then queues stages into the
 * base sequence. With more than two cameras it adds one group per sliding triple of adjacent
 * cameras, then stages flagged true. Otherwise it adds a fixed chain flagged false. The model's
 * AutoAdjustFOV and AutoDetectInitialCamera flags choose which stages are queued. Start and
 * OnCompleted stamp wall-clock times around the sequence's run.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.MotionCapture;
using telriNor.MotionCapture.Persistence;
using telriNor.Optics;

internal sealed class CameraCalibrationJob : TaskSequence
{
    /// <summary>
    /// 1/32 is 0.03125. Stages receive multiples of it (×2, ×4) for coarse passes and the quarter
    /// step, 1/128, for the final passes.
    /// </summary>
    private static readonly float stepSize = 1.0f / 32.0f;

    private static readonly float fineStepSize = stepSize / 4.0f;

    /// <summary>
    /// Passed to stages as is, doubled, or replaced by 0.
    /// </summary>
    private static readonly int iterationCount = 100;

    private Project project;

    private CharacterModel model;

    private DateTime startTime;

    private DateTime endTime;

    private TimeSpan duration;
    
    public CameraCalibrationJob(Project project, CharacterModel model)
    {
        this.project = project;
        this.model = model;
        CalibrationHeader header = project.CalibrationHeader;
        // This is read when the job is built, before any queued stage runs.
        header.DistanceFromCamera0ToOrigin = project.Cameras[0].Position.Length();
        foreach (Camera camera in project.Cameras)
        {
            camera.SyncDelay = 0f;
        }
        CameraCalibrator.ResetFrameStats(project);
        if (project.Cameras.Count > 2)
        {
            if (model.AutoAdjustFOV)
            {
                // These are sliding windows. With 5 cameras, d is 0, 1 and 2, giving triples
                // {0,1,2}, {1,2,3} and {2,3,4}. GetRemainingCameras(d + 2) passes the cameras
                // after each triple: {3,4}, then {4}, then an empty array.
                for (int d = 0; d < project.Cameras.Count - 2; d++)
                {
                    int[] triple = new int[3] { d, d + 1, d + 2 };
                    if (model.AutoDetectInitialCamera)
                    {
                        Add(new CameraCalibrationTask(project, model, triple, stepSize));
                    }
                    // Only the first triple (d == 0) runs both CustomScene passes in Reference
                    // mode. Later triples use Keep for the coarse pass and Average for the fine
                    // one.
                    CustomScene.FieldOfViewMode firstMode = ((d == 0) ? CustomScene.FieldOfViewMode.Reference : CustomScene.FieldOfViewMode.Keep);
                    CustomScene.FieldOfViewMode secondMode = ((d == 0) ? CustomScene.FieldOfViewMode.Reference : CustomScene.FieldOfViewMode.Average);
                    Add(new StoredPoseReplayer(project, model, iterationCount, stepSize * 4f, triple, GetRemainingCameras(d + 2)));
                    Add(new CustomScene(project, model, iterationCount, stepSize * 2f, triple, firstMode));
                    Add(new ViewerFactory(project, model, 0, stepSize, triple));
                    Add(new CustomScene(project, model, 0, fineStepSize, triple, secondMode));
                }
                // After every triple has been queued, these stages take the flag true. Each
                // stage's iteration count and step size are set separately here.
                Add(new ProjectRendererFactory(project, model, iterationCount, stepSize, true));
                Add(new AlternateCameraCalibrationStep(project, model, iterationCount * 2, stepSize, true));
                Add(new ProjectRendererFactory(project, model, 0, fineStepSize, true));
                Add(new ProjectViewFactory(project, model, 0, fineStepSize, true));
            }
            else
            {
                for (int i = 0; i < project.Cameras.Count - 2; i++)
                {
                    int[] array = new int[3] { i, i + 1, i + 2 };
                    if (model.AutoDetectInitialCamera)
                    {
                        Add(new CameraCalibrationTask(project, model, array, stepSize));
                    }
                    Add(new StoredPoseReplayer(project, model, iterationCount, stepSize * 2f, array, GetRemainingCameras(i + 2)));
                    Add(new ViewerFactory(project, model, iterationCount * 2, stepSize, array));
                    Add(new CharacterDataSourceFactory(project, model, 0, stepSize, array));
                }
                Add(new CharacterDataSourceFactory(project, model, iterationCount, stepSize, true));
                Add(new AlternateCameraCalibrationStep(project, model, 0, fineStepSize, true));
                Add(new ProjectViewFactory(project, model, 0, fineStepSize, true));
            }
        }
        else
        {
            if (model.AutoDetectInitialCamera)
            {
                Add(new CameraCalibrationTask(project, model, new int[2] { 0, 1 }, stepSize));
            }
            Add(new CameraCalibrationStep(project, model, iterationCount, stepSize * 2f, false));
            Add(new AlternateCameraCalibrationStep(project, model, iterationCount * 2, stepSize, false));
            Add(new CharacterDataSourceFactory(project, model, 0, stepSize, false));
            Add(new AlternateCameraCalibrationStep(project, model, 0, fineStepSize, false));
            Add(new ProjectViewFactory(project, model, 0, fineStepSize, false));
        }
    }
    
    /// <summary>
    /// Returns the indices from lastIndex + 1 through Count - 1. For Count 5 and lastIndex 2 that
    /// is {3,4}; when lastIndex is Count - 1 the array is empty.
    /// </summary>
    private int[] GetRemainingCameras(int lastIndex)
    {
        int[] array = new int[project.Cameras.Count - lastIndex - 1];
        for (int i = 0; i < array.Length; i++)
        {
            array[i] = lastIndex + 1 + i;
        }
        return array;
    }

    public override void Start()
    {
        // The time is taken before base.Start, so the measured span covers every queued stage.
        startTime = DateTime.Now;
        base.Start();
    }

    protected override void OnCompleted()
    {
        endTime = DateTime.Now;
        // The elapsed wall-clock time from Start to completion.
        duration = endTime - startTime;
        base.OnCompleted();
    }
}
