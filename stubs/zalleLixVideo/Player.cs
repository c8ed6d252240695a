// Stand-in for the maker's video library zalleLixVideo, which is not in the tree: only the members
// the project calls. No VideoReader can be made, so no Player can either.
using System;
using System.Collections.Generic;
using zalleLixVideo.Codecs.ImageLike;
using zalleLixVideo.Codecs.ImageLike.Color;

namespace zalleLixVideo.Player
{
    public sealed class Player
    {
        public Player(VideoReader reader, JpegDecompressorFactory decompressorFactory)
        {
            throw new NotSupportedException("The zalleLixVideo library is not available.");
        }

        public int FrameCount { get; }
        public int FrameIndex { get; set; }
        public IEnumerable<VideoChannel> Channels { get; }

        public event EventHandler FrameIndexChanged { add { } remove { } }

        public void PlayForward() { }
        public void Pause() { }
    }

    public sealed class VideoChannel
    {
        public bool IsDepth { get; }
        public int ItemIndex { get; }
        public int ImageWidth { get; }
        public int ImageHeight { get; }
        /// <summary>An IImageRenderer or an IDecodedRenderer that receives the channel's frames.</summary>
        public object Renderer { get; set; }
        public IImageLikeItemHeaderReadonly ItemHeader { get; }
        public IImageProducer Producer { get; }
    }

    public interface IImageProducer
    {
        ILockableBits CreateSourceBuffer();
        void ProduceImageFromBuffer(ILockableBits buffer);
        IProducedImage LastImage { get; }
    }
}
