using telriNor.MotionCapture;

internal sealed class ProjectExportTask : CameraCaptureTask
{
    public ProjectExportTask(Project project, CharacterModel character, int frameIndex, int frameCount, float stepSize)
        : base(project, character, frameIndex, frameCount, stepSize)
    {
    }

    protected override CameraCalibrationObjective CreateCaptureFrame()
    {
        return new CameraCalibrationObjective(project, frameIndex, frameCount, 0.09f, 0.09f);
    }

    public override void Start()
    {
        captureFrame = CreateCaptureFrame();
        solver = new DifferentialEvolutionSolver(captureFrame, new DifferentialEvolutionOperator());
        solver.range = 1d;
        // One population member per sample of the objective.
        solver.populationSize = captureFrame.GetSampleCount();
        solver.crossoverRate = 0.8;
        solver.mutationFactor = 0.9;

        character.ProgressIndicator.SetEnabled(true);

        captureFrame.ComputeResidual(stepSize);

        // Each of the 200 steps runs one solver pass and then refreshes the cameras. Cancelling
        // skips the remaining steps, but OnCompleted is still queued.
        for (int i = 0; i < 200; i++)
        {
            InvokeOnDispatcher(new ProcessingStep.Callback(() =>
            {
                if (IsCancelled) return;

                solver.Solve();

                captureFrame.Calibrate();
                CameraCalibrator.AllocateCameraResults(project);
                Refresh();

                character.OnCameraChanged();
            }));
        }

        InvokeOnDispatcher(new ProcessingStep.Callback(OnCompleted));
    }
}
