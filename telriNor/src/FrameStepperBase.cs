/*
 * Steps playback backward one frame at a time. Run calls OnStart and sets both LastFrame and the
 * context to EndFrame. Each StepBackward then moves one frame earlier until it reaches BeginFrame
 * or frame zero, and at that point it finishes and raises completion.
 */
using telriNor.MotionCapture;

public abstract class FrameStepperBase : MocapFilterTask
{
    protected FrameStepperBase(MocapContext context) : base(context)
    {
    }

    public sealed override void Run()
    {
        OnStart();
        LastFrame = EndFrame;
        Context.CurrentFrame = EndFrame;
    }

    protected void StepBackward()
    {
        // With BeginFrame 3 and the current frame at 5, two calls reach frame 3 and the third
        // finishes.
        if (Context.CurrentFrame > BeginFrame && Context.CurrentFrame > 0 && !IsFinished)
        {
            LastFrame--;
            Context.CurrentFrame = LastFrame;
            return;
        }
        Finish();
        RaiseCompleted();
    }
}
