/*
 * Splits result arrays into contiguous chunks, one per AsyncFrameWriter, and hands each nonempty
 * chunk to its writer; DispatchItems queues frame batches and DispatchValues accumulates values.
 */
using System.Threading;

internal sealed class WorkerDispatcher
{
    public WorkerDispatcher(EnergyFunctionBase energyFunction)
    {
        ThreadPool.GetMinThreads(out int minWorkerThreads, out int _);
        ThreadPool.GetMaxThreads(out int _, out int maxIoThreads);
        // At least 8 writers, or more if the thread pool's minimum worker count is higher.
        int writerCount = System.Math.Max(minWorkerThreads, 8);

        writers = new AsyncFrameWriter[writerCount];

        for (var i = 0; i < writers.Length; i++)
        {
            writers[i] = new AsyncFrameWriter(energyFunction);
        }
    }

    private int GetChunkSize(int totalSize)
    {
        // Chunk size is rounded up.
        var chunkSize = totalSize / writers.Length;

        // Example: 10 items over 8 writers give 1 with a remainder, which is bumped to 2.
        if ((totalSize % writers.Length) > 0)
        {
            chunkSize++;
        }

        return chunkSize;
    }

    public void DispatchItems(AnimationFrame[] results)
    {
        int chunkSize = GetChunkSize(results.Length);
        for (var i = 0; i < writers.Length; i++)
        {
            // With a chunk of 2 and 10 items, writers 0 to 4 get 2 each, while writers 5 to 7
            // compute zero or negative sizes and are skipped. An empty array gives a chunk of 0
            // and dispatches nothing.
            int size = System.Math.Min(chunkSize, results.Length - i * chunkSize);
            if (size > 0)
            {
                writers[i].QueueBatch(results, i * chunkSize, size);
            }
        }
    }

    public void DispatchValues(double[] results)
    {
        int chunkSize = GetChunkSize(results.Length);
        for (var i = 0; i < writers.Length; i++)
        {
            int size = System.Math.Min(chunkSize, results.Length - i * chunkSize);
            if (size > 0)
            {
                writers[i].AccumulateResults(results, i * chunkSize, size);
            }
        }
    }

    private readonly AsyncFrameWriter[] writers;
}
