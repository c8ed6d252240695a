/*
 * Base for mocap smoothing tasks over a project's region of interest. It tracks nine bones and
 * posts OnComplete to the dispatcher at idle priority when the current frame matches LastFrame.
 * Attach hands the task's completion handlers over to a ProcessingStep. It also auto-saves on
 * frame, time and boundary thresholds and smooths frame ranges with a Catmull-Rom filter.
 */
using System;
using System.Runtime.CompilerServices;
using System.Windows.Threading;
using telriNor.MotionCapture;
using telriNor.CharacterAnimation;
using telriNor;
using Microsoft.Xna.Framework;

public abstract class MocapFilterTask
{
    private EventHandler processingComplete;
    protected MocapContext Context;
    protected bool IsFinished;
    private bool runningAndNewItem;
    /// <summary>
    /// One flag per project frame, set once that frame's processing has been posted, so no frame is
    /// posted twice.
    /// </summary>
    protected bool[] QueuedFrames;
    private Action processFrame;
    protected int LastSavedFrame;
    protected Bone3D[] TrackedBones;
    protected CatmullRomInterpolator Filter;
    private ProcessingStep processor;
    protected abstract void OnStart();
    protected abstract void OnComplete();
    public abstract void Run();
    protected int LastFrame = int.MinValue;
    protected DateTime LastSaveTime = DateTime.MinValue;

    public MocapFilterTask(MocapContext coreContext)
    {
        this.Context = coreContext;
        this.QueuedFrames = new bool[coreContext.Project.Frames.Length];
        Character3D character = coreContext.Character3D;
        this.TrackedBones = new Bone3D[]
        {
            character.Root,
            character.RShoulder, character.LShoulder,
            character.RForearm, character.LForearm,
            character.RThigh, character.LThigh,
            character.RShin, character.LShin
        };
        this.Filter = new CatmullRomInterpolator();
        this.processFrame = new Action(this.OnComplete);
    }
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddCompletedHandler(EventHandler handler)
    {
        this.processingComplete += handler;
    }
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveCompletedHandler(EventHandler handler)
    {
        this.processingComplete -= handler;
    }
    public bool IsSuspended()
    {
        // Suspended means finished with no attached ProcessingStep; Attach's completion callback
        // sets the step back to null.
        return this.IsFinished && this.processor == null;
    }
    public virtual int BeginFrame
    {
        get { return this.Context.Project.RegionOfInterest.BeginFrame; }
    }
    public virtual int EndFrame
    {
        get { return this.Context.Project.RegionOfInterest.EndFrame; }
    }
    public virtual void Stop()
    {
        // A running step is cancelled and clears itself through its completion callback; with no
        // step attached, the task finishes at once and drops its handlers.
        if (this.processor != null)
        {
            this.processor.Cancel();
        }
        else
        {
            this.IsFinished = true;
            this.ClearHandlers();
        }
    }
    protected virtual void Finish()
    {
        this.IsFinished = true;
    }
    public virtual void OnFrameChanged()
    {
        // LastFrame starts at int.MinValue, so nothing is posted until a subclass sets it; once
        // set, it must be a valid index into QueuedFrames.
        if (this.Context.CurrentFrame == this.LastFrame)
        {
            this.runningAndNewItem = true;
            if (this.runningAndNewItem)
            {
                if (!this.IsFinished && !this.QueuedFrames[this.LastFrame])
                {
                    this.QueuedFrames[this.LastFrame] = true;
                    this.Context.Dispatcher.BeginInvoke(DispatcherPriority.SystemIdle, this.processFrame);
                }
            }
        }
    }
    protected virtual void OnProcessingComplete(int firstFrame, int lastFrame) { }
    protected void RaiseCompleted()
    {
        if (this.processingComplete != null)
        {
            this.processingComplete(this, null);
        }
    }
    protected void ClearHandlers()
    {
        this.processingComplete = null;
    }
    internal void Attach(ProcessingStep processor)
    {
        // Handlers subscribed to this task are copied into a local delegate and cleared here, so
        // they fire once, through the step's completion, with this task as sender.
        EventHandler handlers = null;
        this.processor = processor;

        if (this.processingComplete != null)
        {
            foreach (Delegate d in this.processingComplete.GetInvocationList())
            {
                handlers += (EventHandler)d;
            }
            this.ClearHandlers();
        }

        // The callback is registered before Start is called, and it sets processor to null after
        // running the handlers.
        processor.AddCompletedHandler((sender, e) =>
        {
            if (handlers != null)
            {
                handlers(this, e);
            }
            this.processor = null;
        });
        processor.Start();
    }
    protected virtual void AutoSaveIfNeeded()
    {
        int beginFrame = this.Context.Project.RegionOfInterest.BeginFrame;
        int endFrame = this.Context.Project.RegionOfInterest.EndFrame;
        // Abs keeps the check working if the clock moves back; with LastSaveTime at
        // DateTime.MinValue, the first call always saves.
        double elapsedTime = Math.Abs((DateTime.Now - this.LastSaveTime).TotalSeconds);
        int elapsedFrames = Math.Abs(this.Context.CurrentFrame - this.LastSavedFrame);
        // Saves after 30 frames or more than 30 seconds, or within 3 frames of either region
        // bound; for example, a last save at frame 10 and a current frame of 40 give 30 frames, so
        // it saves.
        if (elapsedFrames >= 30 || elapsedTime > 30 || this.Context.CurrentFrame <= beginFrame + 3 ||
            this.Context.CurrentFrame >= endFrame - 3)
        {
            this.Context.AutoSave();
            this.LastSaveTime = DateTime.Now;
            this.LastSavedFrame = this.Context.CurrentFrame;
        }
    }
    protected void CopyPose(Character3D character, Pose3D pose, Pose3D toPose)
    {
        // Only the translation and the tracked bones' rotations are copied; every other rotation
        // in toPose stays as it was.
        toPose.Translation = pose.Translation;
        foreach (Bone3D b in this.TrackedBones)
        {
            toPose.Rotations[b.Index] = pose.Rotations[b.Index];
        }
    }
    protected virtual void FilterRange(int begin, int end, int times)
    {
        // Requires end > begin + 3, that is, at least four frames in the half-open range [begin,
        // end); shorter ranges are left untouched.
        if (end > begin + 3)
        {
            for (int f = begin; f < end; f++)
            {
                // Each pose is reset to a clone of targetPose, or of blendPose when there is no
                // target, so repeated calls start over instead of filtering already-filtered data.
                if (this.Context.Project.Frames[f].targetPose != null)
                {
                    this.Context.Project.Frames[f].pose = this.Context.Project.Frames[f].targetPose.Clone();
                }
                else
                {
                    this.Context.Project.Frames[f].pose = this.Context.Project.Frames[f].blendPose.Clone();
                }
            }
            // Each pass smooths the torso translation, then every tracked bone's rotations; a
            // times value of zero or less only resets the poses.
            for (int i = 0; i < times; i++)
            {
                this.Context.FilterTorsoTranslation(this.Filter, begin, end);
                foreach (Bone3D b in this.TrackedBones)
                {
                    this.Context.FilterRotations(b.Index, this.Filter, begin, end);
                }
            }
        }
    }
}
