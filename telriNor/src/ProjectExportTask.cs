/*
 * Calibrates a pair of cameras with differential evolution. Start computes the residual once, then
 * queues 200 dispatcher rounds, each solving, calibrating, storing camera results, refreshing and
 * notifying the character, followed by the completion callback.
 */
using telriNor.MotionCapture;

internal sealed class ProjectExportTask : CameraCaptureTask
{
    public ProjectExportTask(Project project, CharacterModel character, int firstCameraIndex, int secondCameraIndex, float stepSize)
        : base(project, character, firstCameraIndex, secondCameraIndex, stepSize)
    {
    }

    protected override CameraCalibrationObjective CreateObjective()
    {
        return new CameraCalibrationObjective(project, firstCameraIndex, secondCameraIndex, 0.09f, 0.09f);
    }

    public override void Start()
    {
        objective = CreateObjective();
        solver = new DifferentialEvolutionSolver(objective, new DifferentialEvolutionOperator());
        solver.range = 1d;
        // The population size equals the objective's sample count. The crossover rate is 0.8 and
        // the mutation factor 0.9.
        solver.populationSize = objective.GetSampleCount();
        solver.crossoverRate = 0.8;
        solver.mutationFactor = 0.9;

        character.ProgressIndicator.SetEnabled(true);

        objective.ComputeResidual(stepSize);

        for (int i = 0; i < 200; i++)
        {
            InvokeOnDispatcher(new ProcessingStep.Callback(() =>
            {
                // After cancellation the remaining rounds do nothing, but the queued OnCompleted
                // callback still runs.
                if (IsCancelled) return;

                solver.Solve();

                objective.Calibrate();
                CameraCalibrator.AllocateCameraResults(project);
                Refresh();

                character.OnCameraChanged();
            }));
        }

        InvokeOnDispatcher(new ProcessingStep.Callback(OnCompleted));
    }
}
