/*
 * Calibrates the cameras of a project with a differential evolution solver, one dispatcher
 * callback at a time. Start builds the objective and the solver and turns the progress indicator
 * on. Unless the initial camera is auto-detected, it also resets the frame statistics. Each step
 * advances the solver, applies the calibration, republishes camera results and repaints. It then
 * queues itself again until the task is cancelled or the generation count reaches 500, and finally
 * OnCompleted computes a last residual and hides the progress.
 */
using telriNor.MotionCapture;

internal class CameraCaptureTask : ProcessingStep
{
    protected Project project;
    protected CharacterModel character;
    protected int firstCameraIndex;
    protected int secondCameraIndex;
    protected float stepSize;

    protected DifferentialEvolutionSolver solver;
    protected CameraCalibrationObjective objective;

    public CameraCaptureTask(
        Project project,
        CharacterModel character,
        int firstCameraIndex,
        int secondCameraIndex,
        float stepSize)
    {
        this.project = project;
        this.character = character;
        this.firstCameraIndex = firstCameraIndex;
        this.secondCameraIndex = secondCameraIndex;
        this.stepSize = stepSize;
    }

    /// <summary>
    /// This is virtual, so a subclass can supply a different objective; Start always uses whatever
    /// this returns.
    /// </summary>
    protected virtual CameraCalibrationObjective CreateObjective()
    {
        return new CameraCalibrationObjective(
            this.project,
            this.firstCameraIndex,
            this.secondCameraIndex,
            0.9f,
            0.9f);
    }

    public override void Start()
    {
        this.objective = this.CreateObjective();
        this.solver = new DifferentialEvolutionSolver(this.objective, new DifferentialEvolutionOperator());

        this.solver.range = 1d;
        // The population size follows the objective's sample count, so it changes with the project
        // data.
        this.solver.populationSize = this.objective.GetSampleCount();
        this.solver.crossoverRate = 0.8;
        this.solver.mutationFactor = 0.9;

        this.character.ProgressIndicator.SetEnabled(true);
        if (!(this.character.AutoDetectInitialCamera))
        {
            CameraCalibrator.ResetFrameStats(this.project);
        }

        // Work runs by re-queuing step on the dispatcher instead of looping, which hands control
        // back between iterations.
        this.InvokeOnDispatcher(new ProcessingStep.Callback(this.step));
    }

    private void step()
    {
        if (!(this.IsCancelled))
        {
            bool success = this.solver.Solve();

            this.objective.Calibrate();

            // The check is for exact equality, so the residual is recomputed only in the steps
            // where the count is exactly 100, 150 or 200.
            if (this.solver.GetGenerationCount() == 100)
            {
                this.objective.ComputeResidual(this.stepSize / 1f);
            }
            else if (this.solver.GetGenerationCount() == 150)
            {
                this.objective.ComputeResidual(this.stepSize / 1f);
            }
            else if (this.solver.GetGenerationCount() == 200)
            {
                this.objective.ComputeResidual(this.stepSize / 1f);
            }

            CameraCalibrator.AllocateCameraResults(this.project);
            this.Refresh();

            this.character.OnCameraChanged();
        }

        // A cancelled task skips the solver body but still ends through OnCompleted, so the
        // progress indicator is always turned off.
        if (this.IsCancelled || this.solver.GetGenerationCount() >= 500)
        {
            this.InvokeOnDispatcher(new ProcessingStep.Callback(this.OnCompleted));
            return;
        }

        this.InvokeOnDispatcher(new ProcessingStep.Callback(this.step));
        return;
    }

    protected override void OnCompleted()
    {
        this.objective.ComputeResidual(this.stepSize / 1f);
        this.character.ProgressIndicator.SetEnabled(false);
        this.Refresh();

        base.OnCompleted();
    }

    protected void Refresh()
    {
        this.character.RepaintAndPresent();
    }
}
