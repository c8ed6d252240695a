/*
 * Base for stream decorators: each Stream member forwards to the wrapped stream, so subclasses
 * override only what they change and reach the inner stream through GetInnerStream.
 */
using System;
using System.IO;

public abstract class StreamWrapper : Stream
{
    private Stream innerStream;

    protected StreamWrapper(Stream innerStream)
    {
        // A null inner stream is rejected up front, since every member dereferences it.
        if (innerStream == null)
        {
            throw new ArgumentNullException(StringLookup.LoadString(-1634220035));
        }
        this.innerStream = innerStream;
    }
    protected Stream GetInnerStream()
    {
        return this.innerStream;
    }
    /// <summary>
    /// Capabilities come from the inner stream, so unsupported operations fail in whatever way the
    /// inner stream makes them fail.
    /// </summary>
    public override bool CanRead
    {
        get { return this.innerStream.CanRead; }
    }
    public override bool CanSeek
    {
        get { return this.innerStream.CanSeek; }
    }
    public override bool CanWrite
    {
        get { return this.innerStream.CanWrite; }
    }
    public override void Flush()
    {
        this.innerStream.Flush();
    }
    public override long Length
    {
        get { return this.innerStream.Length; }
    }
    public override long Position
    {
        get { return this.innerStream.Position; }
        set { this.innerStream.Position = value; }
    }
    public override int Read(byte[] buffer, int offset, int count)
    {
        return this.innerStream.Read(buffer, offset, count);
    }
    public override long Seek(long offset, SeekOrigin origin)
    {
        return this.innerStream.Seek(offset, origin);
    }
    public override void SetLength(long value)
    {
        this.innerStream.SetLength(value);
    }
    public override void Write(byte[] buffer, int offset, int count)
    {
        this.innerStream.Write(buffer, offset, count);
    }
    public override void Close()
    {
        // Closing the wrapper also closes the wrapped stream, so the inner stream can't be used
        // afterwards.
        this.innerStream.Close();
    }
}
