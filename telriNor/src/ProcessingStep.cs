/*
 * Base for steps bound to the dispatcher of the thread that constructs them. Subclasses implement
 * Start, finish by calling OnCompleted, and can poll IsCancelled, which Cancel sets. Completion
 * handlers are added and removed under a lock on the instance. Helpers post work at SystemIdle
 * priority or pump the dispatcher until background work has run.
 */
using System;
using System.Windows.Threading;

abstract class ProcessingStep
{
    protected Dispatcher Dispatcher;

    protected bool IsCancelled;

    private EventHandler completed;

    public abstract void Start();

    public ProcessingStep()
    {
        // Captured at construction, so the step works on whichever thread creates it.
        Dispatcher = System.Windows.Threading.Dispatcher.CurrentDispatcher;
    }

    public void AddCompletedHandler(EventHandler handler)
    {
        lock (this)
        {
            completed += handler;
        }
    }

    public void RemoveCompletedHandler(EventHandler handler)
    {
        lock (this)
        {
            completed -= handler;
        }
    }

    protected void InvokeOnDispatcher(Delegate method)
    {
        Dispatcher.BeginInvoke(method, DispatcherPriority.SystemIdle, new Object[0]);
    }

    /// <summary>
    /// Raised synchronously on the calling thread; TaskSequence relies on this to start its next
    /// step.
    /// </summary>
    protected virtual void OnCompleted()
    {
        if (completed != null)
        {
            completed(this, new EventArgs());
        }
    }

    public virtual void Cancel()
    {
        IsCancelled = true;
    }

    /// <summary>
    /// Pushes a nested frame that keeps processing dispatcher work until ExitFrame, queued at
    /// Background priority, ends it. Work queued at higher priority therefore runs first. If the
    /// operation hasn't completed when the frame returns, it is aborted so it can't fire later.
    /// </summary>
    protected void PumpUntilIdle()
    {
        DispatcherFrame frame = new DispatcherFrame();
        DispatcherOperation operation = Dispatcher.BeginInvoke(
                DispatcherPriority.Background,
                new DispatcherOperationCallback(ExitFrame),
                frame);
        System.Windows.Threading.Dispatcher.PushFrame(frame);
        if (operation.Status != DispatcherOperationStatus.Completed)
        {
            operation.Abort();
        }
    }

    private static Object ExitFrame(Object frame)
    {
        ((DispatcherFrame)frame).Continue = false;
        return null;
    }

    protected delegate void Callback();
}
