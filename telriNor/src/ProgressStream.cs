using System;
using System.ComponentModel;
using System.IO;
using System.Runtime.CompilerServices;

/// <summary>
/// Stream wrapper to report progress made while writing to the wrapped stream.
/// </summary>
/// <remarks>The wrapped stream <i>must</i> support seeking, in order to determine how much progress
/// has been made already. This information will be used to determine what percentage of data has
/// been written.</remarks>
public sealed class ProgressStream : StreamWrapper
{
    // The percentage of data written expressed in whole numbers and the expected number of bytes to write
    private int percentWritten = 0;
    /// <summary>
    /// Stored as a double so the percentage below is not computed with integer division.
    /// </summary>
    private double expectedLength;

    private ProgressChangedEventHandler progressChanged = null;

    /// <summary>
    /// Initializes a new instance of the ProgressStream class.
    /// </summary>
    /// <param name="stream">The stream to wrap.</param>
    /// <param name="totalBytes">The expected number of bytes to write to the wrapped stream.</param>
    /// <exception cref="ArgumentException"><i>stream</i> does not allow seeking or
    /// writing.
    /// </exception>
    public ProgressStream(Stream stream, long totalBytes)
        : base(stream)
    {
        // At least 1, so a zero or negative total cannot divide by zero; it yields large
        // percentages from the first write instead.
        expectedLength = Math.Max(totalBytes, 1L);
        // Seeking is required because Write reads Position to measure progress.
        if (!(stream.CanWrite && stream.CanSeek))
        {
            throw new ArgumentException(StringLookup.LoadString(-1634220035));
        }
    }

    /// <summary>
    /// Adds a new event handler.
    /// </summary>
    /// <param name="newHandler">The event handler to add.</param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void AddProgressListener(ProgressChangedEventHandler newHandler)
    {
        // Synchronized locks on this instance, so adding and removing listeners do not race each
        // other.
        this.progressChanged += newHandler;
    }

    /// <summary>
    /// Removes an existing event handler.
    /// </summary>
    /// <param name="oldHandler">The event handler to remove.</param>
    [MethodImpl(MethodImplOptions.Synchronized)]
    public void RemoveProgressListener(ProgressChangedEventHandler oldHandler)
    {
        this.progressChanged -= oldHandler;
    }

    /// <summary>
    /// Writes a sequence of bytes to the current stream and advances the current position within
    /// this stream by the number of bytes written.
    /// </summary>
    /// <param name="buffer">An array of bytes. This method copies <i>count</i> bytes from <i>buffer</i> to
    /// the current stream.</param>
    /// <param name="offset">The zero-based byte offset in <i>buffer</i> at which to begin copying bytes
    /// to the current stream.</param>
    /// <param name="count">The number of bytes to be written to the current stream.</param>
    public override void Write(byte[] buffer, int offset, int count)
    {
        // Write first, so Position already includes these bytes when the percentage is computed.
        base.Write(buffer, offset, count);

        if (progressChanged != null)
        {
            // Use the current position into the stream and the total number of bytes to be written to determine
            // what percentage of data has been written.
            int percent = (int)Math.Round((Position * 100) / expectedLength);

            // Protect against reporting the same percentage multiple times
            if (percent > percentWritten)
            {
                // Only ever increases, so seeking backwards or writing less than a whole percent
                // raises no event. With 1000 bytes expected, Position 250 reports 25. Writing past
                // the expected total reports values above 100.
                percentWritten = percent;
                progressChanged(this, new ProgressChangedEventArgs(percentWritten, null));
            }
        }
    }
}
