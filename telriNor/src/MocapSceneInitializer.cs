/*
 * Builds a task sequence that aligns each camera of a depth-video scene and, once the sequence
 * completes, restores the camera selection and orbit view on the UI dispatcher.
 */
using System;
using System.Windows.Threading;
using telriNor.MotionCapture;

internal sealed class MocapSceneInitializer : TaskSequence
{
    private readonly MocapContext context;

    public MocapSceneInitializer(MocapContext context)
    {
        this.context = context;

        if (!context.Scene.IsDepthVideo)
        {
            // Only depth-video scenes are accepted; any other scene throws before a task is
            // queued.
            throw new InvalidOperationException(StringLookup.LoadString(-1634226208));
        }

        if (context.Project.Cameras.Count > 1 && context.Project.SubKind == ProjectSubKind.Action)
        {
            // Multi-camera Action projects get an empty sequence.
            return;
        }

        for (int c = 0; c < context.Project.Cameras.Count; c++)
        {
            // For each camera, a CameraAligner is queued, followed by a GroundAlignmentJob built
            // with 0.1f.
            Add(new CameraAligner(context, c));
            Add(new GroundAlignmentJob(context, 0.1f, c));
        }
    }

    protected override void OnCompleted()
    {
        base.OnCompleted();
        // Queued at ApplicationIdle so that the view is restored after pending dispatcher work.
        context.Dispatcher.BeginInvoke(new Action(RestoreView), DispatcherPriority.ApplicationIdle);
    }

    private void RestoreView()
    {
        context.Scene.SelectCamera(context.Project.CurrentCameraIndex);

        if (context.AnimationEditor != null)
        {
            context.AnimationEditor.OrbitTool.Reset();
        }
    }
}
