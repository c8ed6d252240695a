using System;
using System.IO;
using System.Runtime.Remoting;


namespace cytaRia {
	/// <summary>
	/// Stream wrapper that does not accept <see cref="Stream.Close"/> method call.
	/// </summary>
	public sealed class NonClosingStreamWrapper : Stream {
		/// <summary>
		/// Stream.Dispose calls Close, so disposing this wrapper, or a reader or writer that owns
		/// it, leaves this stream open.
		/// </summary>
		private readonly Stream stream;
		private bool closed;

		/// <summary>
		/// Creates a new <see cref="NonClosingStreamWrapper"/>.
		/// </summary>
		/// <param name="stream"><see cref="Stream"/> to wrap.</param>
		public NonClosingStreamWrapper(Stream stream) {
			this.stream = stream;
		}

		/// <summary>
		/// The underlying stream.
		/// </summary>
		public Stream BaseStream { get { return stream; } }

		/// <summary>
		/// After Close every member but Close, the Can properties and BaseStream throws; BaseStream
		/// itself stays usable.
		/// </summary>
		private void CheckNotClosed() {
			if (closed) {
				throw new InvalidOperationException("Stream wrapper has been closed");
			}
		}

		#region Stream methods/properties

		public override IAsyncResult BeginRead(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
			CheckNotClosed();
			return stream.BeginRead(buffer, offset, count, callback, state);
		}

		public override IAsyncResult BeginWrite(byte[] buffer, int offset, int count, AsyncCallback callback, object state) {
			CheckNotClosed();
			return stream.BeginWrite(buffer, offset, count, callback, state);
		}

		/// <summary>
		/// After Close these report false instead of throwing, as the Stream contract expects.
		/// </summary>
		public override bool CanRead { get { return !closed && stream.CanRead; } }
		public override bool CanSeek { get { return !closed && stream.CanSeek; } }
		public override bool CanWrite { get { return !closed && stream.CanWrite; } }

		/// <summary>
		/// Flushes the stream. The underlying stream is not closed.
		/// </summary>
		public override void Close() {
			// Only the first Close flushes, and later calls do nothing. If Flush throws, the
			// wrapper stays open.
			if (!closed) {
				stream.Flush();
			}
			closed = true;
		}

#if NETFRAMEWORK
		public override ObjRef CreateObjRef(Type requestedType) {
			throw new NotSupportedException();
		}
#endif

		/// <summary>
		/// Ending also checks the closed flag, so an operation begun before Close must be ended on
		/// BaseStream.
		/// </summary>
		public override int EndRead(IAsyncResult asyncResult) {
			CheckNotClosed();
			return stream.EndRead(asyncResult);
		}

		public override void EndWrite(IAsyncResult asyncResult) {
			CheckNotClosed();
			stream.EndWrite(asyncResult);
		}

		public override void Flush() {
			CheckNotClosed();
			stream.Flush();
		}

		public override object InitializeLifetimeService() {
			throw new NotSupportedException();
		}

		public override long Length {
			get {
				CheckNotClosed();
				return stream.Length;
			}
		}

		public override long Position {
			get {
				CheckNotClosed();
				return stream.Position;
			}
			set {
				CheckNotClosed();
				stream.Position = value;
			}
		}

		public override int Read(byte[] buffer, int offset, int count) {
			CheckNotClosed();
			return stream.Read(buffer, offset, count);
		}

		public override int ReadByte() {
			CheckNotClosed();
			return stream.ReadByte();
		}

		public override long Seek(long offset, SeekOrigin origin) {
			CheckNotClosed();
			return stream.Seek(offset, origin);
		}

		public override void SetLength(long value) {
			CheckNotClosed();
			stream.SetLength(value);
		}

		public override void Write(byte[] buffer, int offset, int count) {
			CheckNotClosed();
			stream.Write(buffer, offset, count);
		}

		public override void WriteByte(byte value) {
			CheckNotClosed();
			stream.WriteByte(value);
		} 
		#endregion
	}
}
