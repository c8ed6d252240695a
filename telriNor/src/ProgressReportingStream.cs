/*
 * Wraps a stream so reads raise progress events carrying the percent of its length read so far,
 * reported only when the whole percent rises.
 */
using System.Linq;
using System.ComponentModel;

/// <summary>
/// Decorator stream that raises events when reading progresses
/// </summary>
public sealed class ProgressReportingStream : StreamWrapper
{
    /// <summary>
    /// Last percent reported; it only grows, so each whole percent fires at most once.
    /// </summary>
    private int percent;
    private ProgressChangedEventHandler Progressed;

    public ProgressReportingStream(System.IO.Stream stream)
        : base(stream)
    {
    }

    /// <summary>
    /// Synchronized locks on the instance, so adding and removing listeners don't race each other.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void AddProgressListener(ProgressChangedEventHandler value)
    {
        Progressed += value;
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.Synchronized)]
    public void RemoveProgressListener(ProgressChangedEventHandler value)
    {
        Progressed -= value;
    }

    /// <summary>
    /// Reads from the stream and reports progress in whole percents
    /// </summary>
    public override int Read(byte[] array, int offset, int count)
    {
        int res = base.Read(array, offset, count);
        if (Progressed != null)
        {
            // Computed from the position after the read, e.g. 512 of 2048 bytes gives 25.
            int newPercent = (int)(Position * 100.0 / Length);
            if (newPercent > percent)
            {
                percent = newPercent;
                Progressed.Invoke(this, new ProgressChangedEventArgs(percent, null));
            }
        }
        return res;
    }
}
