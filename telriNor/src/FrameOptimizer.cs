using System;
using System.Windows;
using cytaRia;
using telriNor;
using telriNor.CharacterAnimation;
using telriNor.MotionCapture;

/// <summary>
/// The FrameOptimizer optimizes the frames one after another, starting from the current frame.
/// </summary>
public abstract class FrameOptimizer : Stage
{
    /// <summary>
    /// The runner for the frame in progress. It is set to null once a frame completes, so Stop only
    /// cancels while a frame is running.
    /// </summary>
    protected FrameSequenceRunner optimizer;

    protected Action<object> onCompleted;
    protected int filterPasses = 1;

    protected FrameOptimizer(MocapContext context) : base(context)
    {
        onCompleted = GlobalOptimizerDoneCallback;
        InitializeFilterPasses();
    }

    /// <summary>
    /// Return whether to stop the optimization in the current frame
    /// depending on the discontinuity flag in the trajectory.
    /// </summary>
    /// <param name="i">The frame number with which to start upwards.</param>
    /// <returns>True if a discontinuity was detected or no previous pose exists, false otherwise.</returns>
    protected virtual bool IsDiscontinuousFrame(int i)
    {
        // Always stop on the first frame
        if (i <= 0)
            return true;

        // Stop if the previous frame has no pose
        if (Context.Project.Frames[i - 1].blendPose == null)
            return true;

        // Check if the pose from the last frame is considered belonging to the same trajectory.
        return Context.HasDiscontinuity(Context.Project.Frames[i].blendPose,
                                        Context.Project.Frames[i - 1].blendPose);
    }

    /// <summary>
    /// This runs from the base constructor, so an override executes before any derived constructor
    /// body and must not depend on fields set there.
    /// </summary>
    protected virtual void InitializeFilterPasses()
    {
        filterPasses = MocapSceneRules.GetPlaybackMode(Context);

        // Max only raises the pass count on the context; a larger value already set there is kept.
        Context.TrajectoryFilterPasses = Math.Max(Context.TrajectoryFilterPasses, filterPasses);
    }

    /// <summary>
    /// This method cancels the currently running background task and
    /// cleans up as a result of this.
    /// </summary>
    public override void Stop()
    {
        base.Stop();

        if (optimizer != null)
            optimizer.Cancel();

        //hide the progress bar control
        Context.Scene.ProgressIndicator.SetEnabled(false);

        Context.Scene.RepaintAndPresent();
    }

    protected override void OnStart()
    {
        Context.ProcessingTimePerFrame = TimeSpan.Zero;
        Context.Evaluations = 0;
        Context.EvaluationsPerSecond = 0;
    }

    protected override void Finish()
    {
        Context.FilterTrajectoriesAroundCurrentFrame();

        //hide the progress bar control
        Context.Scene.ProgressIndicator.SetEnabled(false);

        Context.Scene.RepaintAndPresent();
    }

    protected override void OnComplete()
    {
        int frameToStart = Context.CurrentFrame;

        //Do not set BeginFrame directly here as this part is not necessarily invoked from the GUI thread!
        Context.Dispatcher.BeginInvoke(new Action<int, int>(OnProcessingComplete), BeginFrame, frameToStart - 1);

        //Synchronize the pose of the 3D animation character with the pose of the old frame in the project
        Context.Character3D.CurrentPose =
            Context.Project.Frames[frameToStart].pose.Clone();

        optimizer = new FrameSequenceRunner(Context.Scene, Context.Dispatcher);

        // This runs before Start so subclass settings are in place for the first evaluation.
        ConfigureOptimizer();

        optimizer.Completed = onCompleted;
        optimizer.FrameCounter = frameToStart;
        optimizer.Start();
    }

    protected virtual void ConfigureOptimizer()
    {
        MocapSceneRules.ApplyCameraRules(optimizer, Context);
        // Repainting is left to Finish and Stop.
        optimizer.RepaintOnFinish = false;
    }

    protected virtual void StoreResultPose()
    {
        // IsDiscontinuousFrame reads blendPose from the previous frame. blendPose and pose get
        // separate clones so editing one does not change the other.
        Context.Project.Frames[Context.CurrentFrame].blendPose =
            optimizer.GetResult().pose.Clone();

        Context.Project.Frames[Context.CurrentFrame].targetPose = null;

        Context.Project.Frames[Context.CurrentFrame].pose =
                optimizer.GetResult().pose.Clone();
    }

    private void GlobalOptimizerDoneCallback(object sender)
    {
        FrameSequenceRunner runner = (FrameSequenceRunner)sender;

        // These are read before optimizer is set to null below.
        Context.ProcessingTimePerFrame = optimizer.GetElapsed();
        Context.Evaluations = optimizer.GetEvaluationCount();
        Context.EvaluationsPerSecond = optimizer.GetEvaluationsPerSecond();

        StoreResultPose();

        if (IsFinished == false)
        {
            // The advance hooks run only when a next frame exists.
            if (Context.CurrentFrame + 1 < Context.Project.Frames.Length)
            {
                OnFrameAdvancing(5);
                OnAdvance();
            }

            AutoSaveIfNeeded();
        }
        else
        {
            // A finished run always saves; an unfinished run saves only when AutoSaveIfNeeded
            // decides to.
            Context.AutoSave();
        }

        optimizer = null;
        Advance();
    }

    protected virtual void OnAdvance()
    {
    }

    protected virtual void OnFrameAdvancing(int autoMatchStepSize)
    {
    }
}
