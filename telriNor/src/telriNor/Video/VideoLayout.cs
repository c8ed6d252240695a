/*
 * Holds an immutable, serializable description of a video source: its format and a camera count of
 * at least one. The depth and color flags are all derived from the format.
 */
using System;
namespace telriNor.Video
{
    [Serializable]
    public class VideoLayout
    {
        private readonly VideoFormat format;
        private readonly int camerasCount;

        public VideoLayout(VideoFormat format, int camerasCount)
        {
            // Zero or negative camera counts are rejected, so every layout has at least one
            // camera.
            if(camerasCount < 1)
                throw new ArgumentOutOfRangeException("camerasCount");

            this.format = format;
            this.camerasCount = camerasCount;
        }

        /// <summary>
        /// Serves as a single-camera, color-only layout.
        /// </summary>
        public static readonly VideoLayout Dummy = new VideoLayout(VideoFormat.Color, 1);

        public VideoFormat Format
        {
            get { return format; }
        }

        public bool HasDepth
        {
            get { return Format == VideoFormat.Depth || Format == VideoFormat.DepthAndColor; }
        }

        public bool HasColor
        {
            get { return Format == VideoFormat.Color || Format == VideoFormat.DepthAndColor; }
        }

        public bool HasBothDepthAndColor
        {
            get { return Format == VideoFormat.DepthAndColor; }
        }

        public int CamerasCount
        {
            get { return camerasCount; }
        }
    }
}
