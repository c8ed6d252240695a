// Stand-in for the maker's video library zalleLixVideo, which is not in the tree: only the members
// the project calls.
using System;
using velveMex;

namespace zalleLixVideo.Codecs.ImageLike
{
    public enum BitmapFormat
    {
        Bgr32
    }

    public interface IImageLikeItemHeaderReadonly
    {
        int Width { get; }
        int Height { get; }
        IItemBackground Background { get; }
    }

    /// <summary>The mean and maximum background images stored with a channel.</summary>
    public interface IItemBackground
    {
        byte[] Mean { get; }
        byte[] Max { get; }
    }

    public interface ILockableBits
    {
        void AccessBits(Action<byte[]> action);
    }

    public interface IDecodedFrameData
    {
        IImageLikeItemHeaderReadonly ItemHeader { get; }
    }

    public interface IProducedImage
    {
        IImageInfo Info { get; }
    }

    public interface IImageInfo
    {
        BitmapFormat Format { get; }
        int Width { get; }
        int Height { get; }
        int ImageSizeInBytes { get; }
    }
}

namespace zalleLixVideo.Codecs.ImageLike.Color
{
    public sealed class JpegDecompressorFactory
    {
    }
}

namespace zalleLixVideo.Codecs.ImageLike.Depth
{
    public sealed class DepthItemHeader : IImageLikeItemHeaderReadonly
    {
        public int Width { get; }
        public int Height { get; }
        public IItemBackground Background { get; }
        public IDepthToColorApproximation DepthToColorApproximation { get; }
    }
}

namespace zalleLixVideo.WpfTools
{
    // The player hands a channel's frames to its renderer; no frame is decoded here, so none is handed on.
    public interface IImageRenderer { }

    public interface IDecodedRenderer { }
}
