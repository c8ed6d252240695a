/*
 * Refines reconstructed mocap frames one at a time, stepping backward from the starting frame, and
 * re-optimizes frames with steps chosen by camera count. RefinementJob's constructor fixes the
 * starting frame, widens the region of interest to include it and finds the last contiguous frame
 * with a blend pose. OnComplete filters trajectories, resets the character pose and starts a
 * FrameSequenceRunner; its completion callback writes the result into the project frames, smooths
 * neighbours, saves and steps back. CameraAwareRefinementJob sets filter passes and optimizer
 * items by the number of scene cameras and requires blend poses across the region.
 */
using System;
using telriNor.CharacterAnimation;
using telriNor.MotionCapture;

/// <summary>
/// Refines the pose of the current frame and smooths the neighbouring frames
/// </summary>
public sealed class RefinementJob : FrameStepperBase
{
    /// <summary>
    /// Runner for the frame being solved; set to null after each run, so Stop only cancels a live
    /// one.
    /// </summary>
    protected FrameSequenceRunner worker;
    /// <summary>
    /// Last frame after startFrame reachable without a gap; it stays equal to startFrame when the
    /// next frame already breaks continuity, and it bounds RefineRange and the extrapolation test
    /// in InterpolatePreviousFrame.
    /// </summary>
    private readonly int lastFrame;
    private readonly int startFrame;
    protected Action<object> onWorkerComplete;
    protected int trajectoryPasses = 1;

    public RefinementJob(MocapContext context) : base(context)
    {
        // After each worker run this records timing statistics and commits the solved pose to the
        // current frame. Unless the job is finished it smooths ahead, fills the previous frame and
        // auto-saves if needed; otherwise it always auto-saves. It then steps back.
        onWorkerComplete = sender =>
        {
            Context.ProcessingTimePerFrame = worker.GetElapsed();
            Context.Evaluations = worker.GetEvaluationCount();
            Context.EvaluationsPerSecond = worker.GetEvaluationsPerSecond();
            StoreWorkerPose();
            if (!IsFinished)
            {
                // Frame 0 has no predecessor to fill, so smoothing and interpolation are skipped
                // there.
                if (Context.CurrentFrame - 1 >= 0)
                {
                    RefineRange(5);
                    InterpolatePreviousFrame();
                }
                AutoSaveIfNeeded();
            }
            else
            {
                Context.AutoSave();
            }
            worker = null;
            StepBackward();
        };
        InitializeFilterPasses();
        // startFrame must be set before AdjustRegionOfInterest, which reads it.
        startFrame = context.CurrentFrame;
        AdjustRegionOfInterest();
        lastFrame = startFrame;
        // Stops at the first frame without a blend pose, which is not counted, or after the first
        // frame followed by a gap, which is counted. Example: start 10, region end 20, frames
        // 11–14 have blend poses and frame 15 has none gives lastFrame 14.
        for (var i = startFrame + 1; i <= context.Project.RegionOfInterest.EndFrame; i++)
        {
            if (context.Project.Frames[i].blendPose == null) return;
            lastFrame = i;
            if (HasFrameGap(i)) return;
        }
    }

    public override int EndFrame { get { return startFrame; } }

    /// <summary>
    /// Makes the region reach startFrame. Past the end, the end moves to startFrame, and the begin
    /// jumps to the start of the take there only if that take differs from the one at the old end.
    /// Before the begin, the region ends at startFrame and begins at that take's first frame, or at
    /// 0 when no take covers it.
    /// </summary>
    private void AdjustRegionOfInterest()
    {
        var region = Context.Project.RegionOfInterest;
        if (startFrame > region.EndFrame)
        {
            var previousClip = Context.Takes.GetAt(region.EndFrame);
            region.SetEndFrame(startFrame);
            var clip = Context.Takes.GetAt(startFrame);
            if (clip != null && !object.ReferenceEquals(clip, previousClip))
            {
                region.SetBeginFrame(clip.BeginFrame);
            }
        }
        else if (startFrame < region.BeginFrame)
        {
            region.SetEndFrame(startFrame);
            var clip = Context.Takes.GetAt(startFrame);
            if (clip != null)
            {
                region.SetBeginFrame(clip.BeginFrame);
                return;
            }
            region.SetBeginFrame(0);
        }
    }

    /// <summary>
    /// A gap is the last frame index, a following frame with no blend pose, or a discontinuity
    /// between the two blend poses; the index check comes first so frame + 1 is never read past
    /// MaxFrameIndex.
    /// </summary>
    protected bool HasFrameGap(int frame)
    {
        if (frame >= Context.Project.MaxFrameIndex) return true;
        if (Context.Project.Frames[frame + 1].blendPose == null) return true;
        return Context.HasDiscontinuity(Context.Project.Frames[frame].blendPose, Context.Project.Frames[frame + 1].blendPose);
    }

    /// <summary>
    /// The context's pass count is only ever raised to this job's count, never lowered.
    /// </summary>
    protected void InitializeFilterPasses()
    {
        trajectoryPasses = MocapSceneRules.GetPlaybackMode(Context);
        Context.TrajectoryFilterPasses = Math.Max(Context.TrajectoryFilterPasses, trajectoryPasses);
    }

    public override void Stop()
    {
        base.Stop();
        if (worker != null) worker.Cancel();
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
        base.Finish();
        Context.FilterTrajectoriesAroundCurrentFrame();
        Context.Scene.ProgressIndicator.SetEnabled(false);
        Context.Scene.RepaintAndPresent();
    }

    /// <summary>
    /// Filters trajectories from the frame after the current one to startFrame, resets the
    /// character to a copy of the current frame's pose, then starts a new runner at that frame with
    /// the completion callback attached.
    /// </summary>
    protected override void OnComplete()
    {
        var source = Context.CurrentFrame;
        FilterRange(source + 1, startFrame, trajectoryPasses);
        Context.Character3D.CurrentPose = Context.Project.Frames[source].pose.Clone();
        worker = new FrameSequenceRunner(Context.Scene, Context.Dispatcher);
        PrepareWorker();
        worker.Completed = onWorkerComplete;
        worker.FrameCounter = source;
        worker.Start();
    }

    protected void PrepareWorker()
    {
        MocapSceneRules.ApplyCameraRules(worker, Context);
        worker.RepaintOnFinish = false;
    }

    /// <summary>
    /// Stores two separate clones of the result in blendPose and pose and clears targetPose.
    /// </summary>
    protected void StoreWorkerPose()
    {
        Context.Project.Frames[Context.CurrentFrame].blendPose = worker.GetResult().pose.Clone();
        Context.Project.Frames[Context.CurrentFrame].targetPose = null;
        Context.Project.Frames[Context.CurrentFrame].pose = worker.GetResult().pose.Clone();
    }

    /// <summary>
    /// Fills the frame before the current one. When the current frame lies more than three frames
    /// before lastFrame, the next frame's difference is added to extrapolate a pose, which is
    /// slerped halfway with the current pose and copied onto a clone through CopyPose; otherwise a
    /// plain copy is used. Example: lastFrame 20 blends at current 10 (10 &lt; 17) but copies at
    /// 18.
    /// </summary>
    protected void InterpolatePreviousFrame()
    {
        var pose = Context.Project.Frames[Context.CurrentFrame].pose.Clone();
        var interpolatedPose = pose.Clone();
        if (Context.CurrentFrame < lastFrame - 3)
        {
            var nextPose = Context.Project.Frames[Context.CurrentFrame + 1].pose;
            var velocity = Pose3D.Diff(nextPose, pose);
            var extrapolatedPose = Pose3D.Add(pose, velocity);
            var blendedPose = Pose3D.Slerp(pose, extrapolatedPose, 0.5f);
            CopyPose(Context.Character3D, blendedPose, interpolatedPose);
        }
        Context.Project.Frames[Context.CurrentFrame - 1].pose = interpolatedPose.Clone();
        Context.Project.Frames[Context.CurrentFrame - 1].targetPose = null;
    }

    /// <summary>
    /// Starts at the current frame, raised to at least the region's begin and 0, and ends length
    /// frames ahead but not past lastFrame. Example: current 12, region begin 10, lastFrame 15 and
    /// length 5 give FilterRange(12, 15).
    /// </summary>
    protected void RefineRange(int length)
    {
        var source = Context.CurrentFrame;
        source = Math.Max(source, Context.Project.RegionOfInterest.BeginFrame);
        source = Math.Max(source, 0);
        var end = Math.Min(lastFrame, Context.CurrentFrame + length);
        FilterRange(source, end, trajectoryPasses);
    }
} // class RefinementJob

/// <summary>
/// Optimizes poses of already reconstructed frames, with steps chosen by the number of cameras
/// </summary>
public sealed class CameraAwareRefinementJob : FrameOptimizer
{
    /// <summary>
    /// One camera gets five trajectory filter passes, any other count one. Every frame from the
    /// region's begin up to, but excluding, its end must have a blend pose, or an exception is
    /// thrown.
    /// </summary>
    public CameraAwareRefinementJob(MocapContext context) : base(context)
    {
        if (context.Scene.Cameras.Count == 1) context.TrajectoryFilterPasses = 5;
        else context.TrajectoryFilterPasses = 1;
        for (var i = context.Project.RegionOfInterest.BeginFrame; i < context.Project.RegionOfInterest.EndFrame; i++)
        {
            if (context.Project.Frames[i].blendPose == null) throw new Exception(StringLookup.LoadString(-1634226030));
        }
    }

    protected override void OnStart()
    {
        base.OnStart();
    }

    /// <summary>
    /// Has no body and does not call base.Finish.
    /// </summary>
    protected override void Finish()
    {
    }

    protected override void OnComplete()
    {
        base.OnComplete();
    }

    /// <summary>
    /// With more than one camera the optimizer gets these five items in this order; with one camera
    /// or none it gets only PoseFitSetup.
    /// </summary>
    protected override void ConfigureOptimizer()
    {
        if (Context.Scene.Cameras.Count > 1)
        {
            optimizer.AddItem(new FootIkPoseModifier());
            optimizer.AddItem(new FootTrackingProfile());
            optimizer.AddItem(new FootTrackingStep());
            optimizer.AddItem(new SettingsBase());
            optimizer.AddItem(new CostWeightBase());
            return;
        }
        optimizer.AddItem(new PoseFitSetup());
    }

    protected override void OnAdvance()
    {
    }

    /// <summary>
    /// Each frame advance re-filters trajectories around the current frame.
    /// </summary>
    protected override void OnFrameAdvancing(int frame)
    {
        Context.FilterTrajectoriesAroundCurrentFrame();
    }
} // class CameraAwareRefinementJob
