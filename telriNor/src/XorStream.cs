/*
 * Stream wrapper that XORs every byte with a mask built from the key and the byte's position in
 * the inner stream, the same way on read and write, so bytes read back at the positions they were
 * written come out unchanged. Length, seeking and flushing pass straight through.
 */
using System;
using System.IO;

internal sealed class XorStream : Stream
{
	private readonly int key;
	private Stream inner;

	public XorStream(Stream stream, int key)
	{
		this.SetInner(stream);
		this.key = key;
	}

	public Stream GetInner()
	{
		return this.inner;
	}

	private void SetInner(Stream stream)
	{
		this.inner = stream;
	}

	public override bool CanRead
	{
		get
		{
			return this.GetInner().CanRead;
		}
	}

	public override bool CanSeek
	{
		get
		{
			return this.GetInner().CanSeek;
		}
	}

	public override bool CanWrite
	{
		get
		{
			return this.GetInner().CanWrite;
		}
	}

	public override void Flush()
	{
		this.GetInner().Flush();
	}

	public override long Length
	{
		get
		{
			return this.GetInner().Length;
		}
	}

	public override long Position
	{
		get
		{
			return this.GetInner().Position;
		}
		set
		{
			this.GetInner().Position = value;
		}
	}

	private byte Transform(byte value, long position)
	{
		// Only the low 8 bits of key OR position matter; e.g. key 0x30 at position 5 gives mask
		// 0x35.
		byte mask = (byte)((long)((uint)this.key) | position);
		byte result = (byte)(value ^ mask);
		return result;
	}

	public override void Write(byte[] buffer, int offset, int count)
	{
		// Works on a copy so the caller's buffer is left untouched.
		byte[] array = new byte[count];
		Buffer.BlockCopy(buffer, offset, array, 0, count);
		// Position comes from the inner stream and is captured before the inner write advances it.
		long position = this.Position;
		for (int i = 0; i < count; i++)
		{
			array[i] = this.Transform(array[i], position + (long)i);
		}
		this.GetInner().Write(array, 0, count);
	}

	public override int Read(byte[] buffer, int offset, int count)
	{
		long position = this.Position;
		byte[] array = new byte[count];
		int num = this.GetInner().Read(array, 0, count);
		// Only bytes actually read are transformed and stored from offset onward.
		for (int i = 0; i < num; i++)
		{
			buffer[i + offset] = this.Transform(array[i], position + (long)i);
		}
		return num;
	}

	public override long Seek(long offset, SeekOrigin origin)
	{
		return this.GetInner().Seek(offset, origin);
	}

	public override void SetLength(long value)
	{
		this.GetInner().SetLength(value);
	}
}
