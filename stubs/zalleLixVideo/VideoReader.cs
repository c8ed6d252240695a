// Stand-in for the maker's video library zalleLixVideo, which is not in the tree: only the members
// the project calls. The container format is not known here, so no file can be decoded.
using System;
using System.IO;

namespace zalleLixVideo
{
    public sealed class VideoReader
    {
        /// <summary>The library's own extension is not known; this one matches no real recording.</summary>
        public static readonly string FileExtension = ".zalleLixVideo";

        public VideoReader(Stream stream)
        {
            if (stream == null) throw new ArgumentNullException("stream");
            stream.Dispose();
            throw new NotSupportedException("The zalleLixVideo library is not available: the video cannot be decoded.");
        }

        public VideoHeader Header { get; }
    }

    public sealed class VideoHeader
    {
        public double FramesPerSecond { get; }
    }
}
