/*
 * Disposes a marshal_context and then calls ReleaseUnmanaged when disposed explicitly, but only
 * calls ReleaseUnmanaged when disposing is false, following the standard pattern of not touching
 * managed objects from that path.
 */
namespace telriNor.Fbx
{
    using msclr.interop;
    using System;
    using System.Runtime.CompilerServices;
    using System.Runtime.ExceptionServices;
    using System.Runtime.InteropServices;

    internal sealed partial class StringMarshaler : IDisposable
    {
        private marshal_context mc;
        private unsafe byte** utf8StringsToRelease;

        private void ReleaseManaged()
        {
            if (mc != null)
            {
                ((IDisposable)mc).Dispose();
            }
            // Called even when mc is null, so both dispose paths end in ReleaseUnmanaged.
            this.ReleaseUnmanaged();
        }

        public void Dispose()
        {
            this.Dispose(true);
            // Cleanup has already run, so finalization is suppressed.
            GC.SuppressFinalize(this);
        }

        [HandleProcessCorruptedStateExceptions]
        protected void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
        {
            if (disposing)
            {
                this.ReleaseManaged();
            }
            else
            {
                this.ReleaseUnmanaged();
            }
        }
    }
}
