/*
 * Hands a batch of animation frames to a thread-pool worker that fills a results array through the
 * energy function's ComputeCollisions, then lets the caller add those results into its own array.
 * QueueBatch takes pose and matrixCache from each source frame, then queues the worker.
 * AccumulateResults blocks on the auto-reset event, which releases one wait per signal, so each
 * QueueBatch should be matched by one AccumulateResults. Filling the frames, computing and reading
 * results all happen under syncRoot.
 */
using telriNor.CharacterAnimation;
using System;
using System.Threading;

internal sealed class AsyncFrameWriter
{
    /// <summary>
    /// Starts unsignaled, so the first AccumulateResults blocks until a worker finishes; each
    /// successful wait resets it.
    /// </summary>
    private AutoResetEvent completed = new AutoResetEvent(false);
    private object syncRoot = new object();
    private double[] results;
    private int pendingCount = 0;
    private bool busy = false;
    private EnergyFunctionBase energyFunction;
    private AnimationFrame[] frames;

    public AsyncFrameWriter(EnergyFunctionBase energyFunction)
    {
        this.energyFunction = energyFunction;
    }

    public void QueueBatch(AnimationFrame[] source, int offset, int count)
    {
        lock (this.syncRoot)
        {
            // Arrays are reallocated only when the batch size changes; otherwise the same results
            // array is zeroed for reuse.
            if ((this.frames == null) || (this.frames.Length != count))
            {
                this.frames = new AnimationFrame[count];
                this.results = new double[count];
                for (int i = 0; i < count; i++)
                {
                    this.frames[i] = new AnimationFrame();
                }
            }
            else
            {
                Array.Clear(this.results, 0, this.results.Length);
            }
            for (int j = 0; j < count; j++)
            {
                // Only pose and matrixCache come from source[offset + j]; every other field keeps
                // the defaults of a new AnimationFrame.
                this.frames[j] = new AnimationFrame();
                this.frames[j].pose = source[offset + j].pose;
                this.frames[j].matrixCache = source[offset + j].matrixCache;
            }
            this.pendingCount++;
            // The worker takes syncRoot too, so it cannot compute until QueueBatch has finished
            // filling frames and left the lock.
            ThreadPool.QueueUserWorkItem(delegate (object state) {
                lock (this.syncRoot)
                {
                    this.busy = true;
                    this.energyFunction.ComputeCollisions(this.frames, this.results);
                    this.busy = false;
                }
                this.completed.Set();
            });
        }
    }

    public void AccumulateResults(double[] target, int offset, int count)
    {
        if (this.completed.WaitOne())
        {
            lock (this.syncRoot)
            {
                for (int i = 0; i < count; i++)
                {
                    // Adds rather than assigns, e.g. target 1.5 plus results 0.25 gives 1.75;
                    // count must not exceed the results length.
                    target[offset + i] += this.results[i];
                }
                this.pendingCount--;
            }
        }
    }
}
