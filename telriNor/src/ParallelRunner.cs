/*
 * Splits a problem's samples into contiguous batches, one for each worker. The worker count is the
 * thread pool's minimum worker-thread setting, with a floor of 1. The sample count is read once
 * here, so later changes to the problem are not reflected in the batches.
 */
using System;
using System.Threading;

public sealed class ParallelRunner
{
    private FrameItem problem;
    private BatchWorker[] workers;
    private WaitHandle[] finishedHandles;
    private int sampleCount;

    public ParallelRunner(FrameItem problem)
    {
        this.problem = problem;
        sampleCount = problem.GetSampleCount();
        int workerThreads, completionPortThreads;
        ThreadPool.GetMinThreads(out workerThreads, out completionPortThreads);
        int workerCount = Math.Max(workerThreads, 1);
        workers = new BatchWorker[workerCount];
        finishedHandles = new WaitHandle[workerCount];
        // For 10 samples and 4 workers the batch size is 3, giving counts 3, 3, 3, 1 at starts 0,
        // 3, 6, 9. When there are fewer samples than workers, the last workers get 0.
        int batchSize = (int)Math.Ceiling((double)sampleCount / (double)workerCount);
        int remaining = sampleCount;
        int start = 0;
        for (int i = 0; i < workers.Length; i++)
        {
            int count = Math.Min(batchSize, remaining);
            workers[i] = new BatchWorker(problem, start, count);
            start += count;
            remaining -= count;
        }
        for (int i = 0; i < workers.Length; i++)
        {
            finishedHandles[i] = workers[i].Finished;
        }
    }

    public void Run(double[][] parameters, AnimationFrame[] frames)
    {
        if (workers.Length == 1)
            RunSequential(parameters, frames);
        else
            RunParallel(parameters, frames);
    }

    private void RunSequential(double[][] parameters, AnimationFrame[] frames)
    {
        for (int i = 0; i < workers.Length; i++)
        {
            workers[i].Run(parameters, frames);
        }
    }

    private void RunParallel(double[][] parameters, AnimationFrame[] frames)
    {
        for (int i = 1; i < workers.Length; i++)
        {
            workers[i].RunAsync(parameters, frames);
        }
        // Worker 0 runs on the calling thread while the others run asynchronously. The method
        // returns only once every other worker has signalled Finished.
        workers[0].Run(parameters, frames);
        for (int i = 1; i < workers.Length; i++)
        {
            workers[i].Finished.WaitOne();
        }
    }
}
