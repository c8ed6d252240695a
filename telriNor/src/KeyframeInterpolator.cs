/*
 * A frame optimizer that starts at the context's current frame, widening the region of interest to
 * include it when needed. It then looks back over earlier frames that have blend poses to find the
 * first frame filtering may touch. Each advance predicts the next frame's pose from the current
 * one. Frame advancing filters the recent range, clamped to that first frame and to the region's
 * end.
 */
using System;
using telriNor.CharacterAnimation;
using telriNor.MotionCapture;

public sealed class KeyframeInterpolator : FrameOptimizer
{
    private readonly int m_firstFrame;
    private readonly int m_beginFrame;

    public KeyframeInterpolator(MocapContext context)
        : base(context)
    {
        m_beginFrame = context.CurrentFrame;
        // m_beginFrame has to be set before this call, which reads it.
        AdjustRegionOfInterest();
        m_firstFrame = m_beginFrame;
        // Walks back until a frame lacks a blend pose (that frame is excluded) or is discontinuous
        // (that frame is included, then the walk stops).
        for (int frame = m_beginFrame - 1; frame >= context.Project.RegionOfInterest.BeginFrame; frame--)
        {
            if (context.Project.Frames[frame].blendPose == null)
            {
                return;
            }
            m_firstFrame = frame;
            if (IsDiscontinuousFrame(frame))
            {
                return;
            }
        }
    }

    public override int BeginFrame
    {
        get { return m_beginFrame; }
    }

    private void AdjustRegionOfInterest()
    {
        // When the start lies before the region, the region's begin moves back. Its end moves to
        // the new clip's end only when that frame lies in a different clip than the old begin.
        if (m_beginFrame < Context.Project.RegionOfInterest.BeginFrame)
        {
            TimelineClip oldClip = Context.Takes.GetAt(Context.Project.RegionOfInterest.BeginFrame);
            Context.Project.RegionOfInterest.SetBeginFrame(m_beginFrame);
            TimelineClip newClip = Context.Takes.GetAt(m_beginFrame);
            if (newClip != null && !ReferenceEquals(newClip, oldClip))
            {
                Context.Project.RegionOfInterest.SetEndFrame(newClip.EndFrame);
            }
        }
        else if (m_beginFrame > Context.Project.RegionOfInterest.EndFrame)
        {
            // When the start lies past the region, the region restarts there and ends with that
            // frame's clip, or with the last project frame if there is no clip.
            Context.Project.RegionOfInterest.SetBeginFrame(m_beginFrame);
            TimelineClip clip = Context.Takes.GetAt(m_beginFrame);
            if (clip != null)
            {
                Context.Project.RegionOfInterest.SetEndFrame(clip.EndFrame);
                return;
            }
            Context.Project.RegionOfInterest.SetEndFrame(Context.Project.FramesCount - 1);
        }
    }

    protected override void OnAdvance()
    {
        Pose3D current = Context.Project.Frames[Context.CurrentFrame].pose.Clone();
        Pose3D next = current.Clone();
        // Extrapolation needs more than three frames of history past m_firstFrame. For example,
        // with m_firstFrame 10, frames from 14 onward extrapolate, while earlier frames copy the
        // current pose unchanged.
        if (Context.CurrentFrame > m_firstFrame + 3)
        {
            Pose3D previous = Context.Project.Frames[Context.CurrentFrame - 1].pose;
            Pose3D delta = Pose3D.Diff(previous, current);
            Pose3D extrapolated = Pose3D.Add(current, delta);
            // A halfway slerp between the current pose and current-plus-delta damps the
            // extrapolation to half a step.
            Pose3D blended = Pose3D.Slerp(current, extrapolated, 0.5f);
            CopyPose(Context.Character3D, blended, next);
        }
        // Writes the prediction into the following frame and clears its target pose, so
        // CurrentFrame + 1 must be within Frames.
        Context.Project.Frames[Context.CurrentFrame + 1].pose = next.Clone();
        Context.Project.Frames[Context.CurrentFrame + 1].targetPose = null;
    }

    protected override void OnFrameAdvancing(int frameCount)
    {
        // For example, with m_firstFrame 10, current frame 30 and frameCount 5, the range is
        // 25..30, and the end is then clamped to the region end and the last frame.
        int begin = Math.Max(m_firstFrame, Context.CurrentFrame - frameCount);
        int end = Context.CurrentFrame;
        end = Math.Min(end, Context.Project.RegionOfInterest.EndFrame);
        end = Math.Min(end, Context.Project.Frames.Length - 1);
        FilterRange(begin, end, filterPasses);
    }
}
