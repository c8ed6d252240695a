/*
 * Fills one contiguous range of an animation frame array, building a new frame for each slot from
 * its parameter row, either on the calling thread or on the thread pool. Run and RunAsync both
 * store the inputs first and then process them, and RunAsync signals Finished once its range is
 * done.
 */
using System.Threading;

internal sealed class BatchWorker
{
    private FrameItem item;
    private int start;
    private int count;
    private double[][] parameters;
    private AnimationFrame[] frames;
    private bool busy;
    private object sync = new object();
    public readonly AutoResetEvent Finished = new AutoResetEvent(false);

    public BatchWorker(FrameItem item, int start, int count)
    {
        this.item = item;
        this.start = start;
        this.count = count;
    }

    public void Run(double[][] parameters, AnimationFrame[] frames)
    {
        Prepare(parameters, frames);
        Process();
    }

    public void RunAsync(double[][] parameters, AnimationFrame[] frames)
    {
        lock (this.sync)
        {
            this.Prepare(parameters, frames);
            // The queued callback takes the same lock, so it cannot start processing until
            // RunAsync has finished storing the inputs and released the lock.
            ThreadPool.QueueUserWorkItem((object state) =>
            {
                lock (this.sync)
                {
                    this.Process();
                    this.Finished.Set();
                }
            }
            );
        }
    }

    private void Prepare(double[][] parameters, AnimationFrame[] frames)
    {
        this.busy = true;
        this.parameters = parameters;
        this.frames = frames;
    }

    private void Process()
    {
        for (int i = this.start; i < (this.start + this.count); i++)
        {
            this.frames[i] = new AnimationFrame();
            this.item.ApplyParameters(this.parameters[i], this.frames[i]);
        }
        this.busy = false;
    }
}
