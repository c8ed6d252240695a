/*
 * Plays a recorded multi-camera motion file that holds color and/or depth channels, and presents
 * each frame as XNA textures. The constructor opens the file, builds a Player over it, and derives
 * the frame size and layout from the channels. It then attaches a renderer to each camera's first
 * color and first depth channel, prebuilds background textures and collects the depth-to-color
 * approximations. When the player moves to another frame, its event is queued onto the dispatcher,
 * which pulls fresh textures from the renderers and raises property notifications. Play, Pause and
 * Seek drive the player, looping inside an optional region or pausing at the end of the video.
 */
using System;
using System.IO;
using System.Linq;
using System.Windows.Threading;
using telriNor.CharacterAnimation;
using zalleLixVideo;
using zalleLixVideo.Codecs.ImageLike;
using zalleLixVideo.Codecs.ImageLike.Color;
using zalleLixVideo.Codecs.ImageLike.Depth;
using zalleLixVideo.Player;
using zalleLixVideo.WpfTools;
using Microsoft.Xna.Framework.Graphics;
using velveMex;
using cytaRia;
using telriNor.Video;

namespace telriNor.Video
{
    using TimeSpan = System.TimeSpan;

    public partial class zalleLixVideoPlayer : BasicMediaPlayer, IFramePresenter, IPlayableFramesPresenter
    {
        private readonly string path;
        private readonly VideoReader reader;
        private readonly Player player;

        private readonly int frameWidth;
        private readonly int frameHeight;
        private readonly VideoLayout videoLayout;
        private readonly ChannelTextureProvider[] videoTextureProviders;
        private readonly ChannelTextureProvider[] additionalTextureProviders;
        private readonly Texture2D[] backgroundTextures;
        private readonly Texture2D[] calibrationBackgroundTextures;

        private readonly GraphicsDevice graphicsDevice;
        private readonly Dispatcher dispatcher;
        private bool isPlaying;
        /// <summary>
        /// Volatile because Play and Pause write it while the frame handler and its queued loop
        /// action read it; the handler takes a local copy before use.
        /// </summary>
        private volatile TimelineClip playRegion;
        /// <summary>
        /// Replaced with a new array on every frame change by UpdateForegroundTextures; null until
        /// the first frame arrives.
        /// </summary>
        private Texture2D[] videoTexture;
        private Texture2D[] additionalTexture;
        /// <summary>
        /// One slot per camera, indexed by channel ItemIndex; a slot stays null when no usable
        /// depth header exists for that index.
        /// </summary>
        private IDepthToColorApproximation[] depthToColorApproximation;

        public zalleLixVideoPlayer(string path, GraphicsDevice graphicsDevice, Dispatcher dispatcher)
        {
            // An empty path is rejected too, with ArgumentOutOfRangeException rather than
            // ArgumentNullException.
            if (String.IsNullOrEmpty(path))
                throw new ArgumentOutOfRangeException("path");
            if (graphicsDevice == null)
                throw new ArgumentNullException("graphicsDevice");
            if (dispatcher == null)
                throw new ArgumentNullException("dispatcher");

            this.path = path;
            this.graphicsDevice = graphicsDevice;
            this.dispatcher = dispatcher;

            reader = new VideoReader(File.OpenRead(path));
            player = new Player(reader, new JpegDecompressorFactory());

            // Order matters: CreateTextureProviders switches on VideoLayout and
            // FillDepthToColorApproximation sizes its array by CamerasCount, so the layout must
            // exist first.
            ComputeVideoInfo(out frameWidth, out frameHeight, out videoLayout);
            CreateTextureProviders(out videoTextureProviders, out additionalTextureProviders, out backgroundTextures, out calibrationBackgroundTextures);
            FillDepthToColorApproximation();

            FramesCount = player.FrameCount;
            currentFrame = player.FrameIndex;
            // TimeSpan counts 100-nanosecond ticks, so one frame lasts 1e7 / fps ticks; at 30 fps
            // that is 333333.33, rounded to 333333.
            TimePerFrame = new TimeSpan((long)Math.Round(1e7 / reader.Header.FramesPerSecond));

            // Subscribed last, after every provider and texture array is set up, because the
            // handler reads them.
            player.FrameIndexChanged += player_FrameIndexChanged;
        }

        public static bool IsFileSupported(string path)
        {
            // Matches the extension case-insensitively; a null path returns false instead of
            // throwing.
            return path != null && path.EndsWith(Constants.MotionExtension, StringComparison.InvariantCultureIgnoreCase);
        }

        public static string GetFileFilter()
        {
            return Constants.MotionFileFilter;
        }

        private void ComputeVideoInfo(out int frameWidth, out int frameHeight, out VideoLayout videoLayout)
        {
            var containsColor = player.Channels.Any(c => !c.IsDepth);
            var containsDepth = player.Channels.Any(c => c.IsDepth);
            // Both kinds give DEPTH_AND_RGB, only color gives COLOR, only depth gives DEPTH, and
            // neither gives RAW, which is rejected below.
            var videoFormat = containsColor
                ? containsDepth
                    ? VideoFormat.DEPTH_AND_RGB
                    : VideoFormat.COLOR
                : containsDepth
                    ? VideoFormat.DEPTH
                    : VideoFormat.RAW;

            if (videoFormat == VideoFormat.RAW)
                throw new InvalidOperationException("No color or depth channels found in the video file");

            // Cameras are counted by distinct grouping keys; channels with ItemIndex 0, 0, 1, 1
            // give 2 cameras.
            var camerasCount = player.Channels.Select(c => GetChannelGroupingKey(c)).Distinct().Count();
            videoLayout = new VideoLayout(videoFormat, 1, camerasCount);

            // Anonymous types compare by value, so Distinct below merges equal width/height pairs;
            // a 640x480 color channel beside a 320x240 depth channel gives two sizes and throws.
            // The query is lazy and is re-enumerated by each call.
            var frameSizes =
                from c in player.Channels
                select new { Width = c.ImageWidth, Height = c.ImageHeight };

            if (frameSizes.Distinct().Count() > 1)
                throw new InvalidOperationException("Video with multiple sizes and/or formats is currently not supported");

            // Safe to take First here because the RAW check above guarantees at least one channel.
            frameWidth = frameSizes.First().Width;
            frameHeight = frameSizes.First().Height;
        }

        private void CreateTextureProviders(out ChannelTextureProvider[] videoTextureProviders, out ChannelTextureProvider[] additionalTextureProviders, out Texture2D[] backgroundTextures, out Texture2D[] calibrationBackgroundTextures)
        {
            // One inner array per camera, holding that camera's channels in the player's order.
            var channelsByDevice =
                (from c in player.Channels
                 group c by GetChannelGroupingKey(c) into g
                 select g.ToArray()).ToArray();

            // Starts true and is cleared by CreateColor when any camera's color channel has an
            // empty stored background; ToArray forces every call before the flag is read. Cameras
            // with no color channel leave it unchanged.
            bool doColorBackgrounds = true;
            var colorProviders = (
                from g in channelsByDevice
                select CreateColor(ref doColorBackgrounds, g)
            ).ToArray();

            bool doDepthBackgrounds = true;
            var depthProviders = (
                from g in channelsByDevice
                select CreateDepth(ref doDepthBackgrounds, g)
            ).ToArray();

            // Depth wins when both are present: depth providers become the main textures and color
            // providers the additional ones.
            switch (VideoLayout.Format)
            {
                case VideoFormat.COLOR:
                    videoTextureProviders = colorProviders;
                    // The same color providers render both sets: true selects the mean background,
                    // false the maximum.
                    backgroundTextures = doColorBackgrounds ? GetColorBackgroundTextures(channelsByDevice, true) : null;
                    calibrationBackgroundTextures = doColorBackgrounds ? GetColorBackgroundTextures(channelsByDevice, false) : null;
                    additionalTextureProviders = null;
                    break;
                case VideoFormat.DEPTH:
                case VideoFormat.DEPTH_AND_RGB:
                    videoTextureProviders = depthProviders;
                    // Depth has a single background, so the calibration and normal background
                    // arrays are the same instance.
                    calibrationBackgroundTextures = backgroundTextures = doDepthBackgrounds ? GetDepthBackgroundTextures(channelsByDevice).ToArray() : null;
                    additionalTextureProviders = this.VideoLayout.Format == VideoFormat.DEPTH_AND_RGB ? colorProviders : null;
                    break;
                default:
                    throw new NotSupportedException(String.Format(Constants.VideoFormatNotSupportedFormat, this.VideoLayout.Format));
            }
        }

        /// <summary>
        /// Registers the provider as the channel's Renderer so the player renders decoded frames
        /// into it; returns null when the camera has no color channel, leaving a null slot that
        /// keeps indexes aligned with cameras.
        /// </summary>
        private Color_DynamicRgbTexture2DProvider CreateColor(ref bool doBackgrounds, VideoChannel[] channels)
        {
            var colorChannel = channels.FirstOrDefault(c => !c.IsDepth);
            if (colorChannel == null)
                return null;

            var provider = new Color_DynamicRgbTexture2DProvider(graphicsDevice);
            colorChannel.Renderer = provider;
            if (colorChannel.ItemHeader.Background.IsEmpty)
                doBackgrounds = false;
            return provider;
        }

        private Depth_DynamicRgbTexture2DProvider CreateDepth(ref bool doBackgrounds, VideoChannel[] channels)
        {
            // Same scheme as CreateColor, but for the camera's first depth channel.
            var depthChannel = channels.FirstOrDefault(c => c.IsDepth);
            if (depthChannel == null)
                return null;

            var provider = new Depth_DynamicRgbTexture2DProvider(graphicsDevice);
            depthChannel.Renderer = provider;
            if (depthChannel.ItemHeader.Background.IsEmpty)
                doBackgrounds = false;
            return provider;
        }

        /// <summary>
        /// Provides one background texture per camera, rendered from the background stored in the camera's color channel.
        /// A camera without a color channel gets null.
        /// </summary>
        /// <param name="trueForMeanFalseForMax">If true, use the mean background. Otherwise, use the maximum background.</param>
        private static Texture2D[] GetColorBackgroundTextures(VideoChannel[][] channelsByDevice, bool trueForMeanFalseForMax)
        {
            return channelsByDevice.Select(channels =>
            {
                var colorChannel = channels.FirstOrDefault(c => !c.IsDepth);
                if (colorChannel == null)
                    return null;

                // This is the renderer attached by CreateColor; any other renderer yields a null
                // slot.
                var provider = colorChannel.Renderer as Color_DynamicRgbTexture2DProvider;
                if (provider == null)
                    return null;

                var srcBackground = trueForMeanFalseForMax ? colorChannel.ItemHeader.Background.Mean : colorChannel.ItemHeader.Background.Max;
                // Copies the whole stored background into a fresh producer buffer, which must be
                // at least that long, so the producer can turn it into an image exactly like a
                // decoded frame.
                var buffer = colorChannel.Producer.CreateSourceBuffer();
                buffer.AccessBits(dstBits => Buffer.BlockCopy(srcBackground, 0, dstBits, 0, srcBackground.Length));

                colorChannel.Producer.ProduceImageFromBuffer(buffer);
                provider.Render(colorChannel.Producer.LastImage);
                // The provider's surface is reused for later frames, so the background goes out
                // through Texture2DCopy instead of the surface itself.
                return new Texture2DCopy(provider.GetTexture());
            }).ToArray();
        }

        /// <summary>
        /// Provides one background texture per camera, rendered from the mean background stored in the camera's depth channel.
        /// A camera without a depth channel gets null.
        /// </summary>
        private static Texture2D[] GetDepthBackgroundTextures(VideoChannel[][] channelsByDevice)
        {
            return channelsByDevice.Select(channels =>
            {
                var depthChannel = channels.FirstOrDefault(c => c.IsDepth);
                if (depthChannel == null)
                    return null;
                var provider = depthChannel.Renderer as Depth_DynamicRgbTexture2DProvider;
                if (provider == null)
                    return null;
                // DecodedFrameData hands over the header's mean background as the frame bits, so
                // depth backgrounds always use the mean.
                provider.Render(new DecodedFrameData(depthChannel.ItemHeader));
                return new Texture2DCopy(provider.GetTexture());
            }).ToArray();
        }

        private static object GetChannelGroupingKey(VideoChannel channel)
        {
            // Channels that share an ItemIndex are treated as one camera; the value is boxed for
            // use as a grouping key.
            return channel.ItemIndex;
        }

        public override bool IsPlaying
        {
            get { return isPlaying; }
        }

        public override void Play(TimelineClip region)
        {
            // Stored even during playback, so calling Play while playing only changes the loop
            // region.
            playRegion = region;
            if (!IsPlaying)
            {
                int begin = playRegion == null ? 0 : playRegion.BeginFrame;
                int end = playRegion == null ? MaxFrameIndex : playRegion.EndFrame;
                // The end is exclusive: with a region 10–20 and the player at frame 25 or 20,
                // playback restarts at 10. Without a region, a player already at MaxFrameIndex
                // restarts from 0.
                if (player.FrameIndex < begin || end <= player.FrameIndex)
                    player.FrameIndex = begin;

                player.PlayForward();
                isPlaying = true;
                OnPropertyChanged("IsPlaying");
            }
        }

        public override void Pause()
        {
            if (IsPlaying)
            {
                player.Pause();
                // Cleared so the frame handler does not loop a region after playback stops.
                playRegion = null;
                isPlaying = false;
                OnPropertyChanged("IsPlaying");
            }
        }

        public override void Seek(int frameIndex)
        {
            // Pausing first lets the index change while stopped; isPlaying is left as it was, so
            // playback resumes only if it was running.
            player.Pause();
            player.FrameIndex = frameIndex;
            if (IsPlaying)
                player.PlayForward();
        }

        public override bool SupportsAccurateSeeking
        {
            get { return true; }
        }

        public string Path
        {
            get { return path; }
        }

        public int NaturalVideoWidth
        {
            get { return frameWidth; }
        }

        public int NaturalVideoHeight
        {
            get { return frameHeight; }
        }

        public VideoLayout VideoLayout
        {
            get { return videoLayout; }
        }

        public Texture2D[] VideoTexture
        {
            get { return videoTexture; }
            private set { videoTexture = value; }
        }

        public Texture2D[] AdditionalTexture
        {
            get { return additionalTexture; }
            private set { additionalTexture = value; }
        }

        public Texture2D[] BackgroundTexture
        {
            get { return backgroundTextures; }
        }

        public Texture2D[] CalibrationBackgroundTexture
        {
            get { return calibrationBackgroundTextures; }
        }

        /// <summary>
        /// A depth-to-RGB coordinates approximation (possibly one per camera).
        /// </summary>
        public IDepthToColorApproximation[] DepthToColorApproximation
        {
            get { return depthToColorApproximation; }
            private set { depthToColorApproximation = value; }
        }

        private void FillDepthToColorApproximation()
        {
            // Indexed by ItemIndex, so only indexes from 0 to CamerasCount - 1 are filled; for
            // example, an ItemIndex of 2 with two cameras is skipped and its slot stays null.
            var approx = new IDepthToColorApproximation[this.videoLayout.CamerasCount];
            foreach (var c in player.Channels)
            {
                if (!c.IsDepth)
                    continue;
                if (!(c.ItemHeader is DepthItemHeader))
                    continue;
                var index = c.ItemIndex;
                if (index < 0 || index >= approx.Length)
                    continue;
                approx[index] = ((DepthItemHeader)c.ItemHeader).DepthToColorApproximation;
            }
            DepthToColorApproximation = approx;
        }

        private void player_FrameIndexChanged(object sender, EventArgs e)
        {
            // The event may be raised off the dispatcher's thread; queuing makes texture updates
            // and notifications run on the dispatcher's thread.
            dispatcher.BeginInvoke(new Action(OnFrameIndexChanged));
        }

        private void OnFrameIndexChanged()
        {
            // Textures are refreshed before the CurrentFrame and CurrentTime notifications, so
            // listeners see the new frame's textures.
            UpdateForegroundTextures();
            currentFrame = player.FrameIndex;
            OnPropertyChanged("CurrentFrame");
            OnPropertyChanged("CurrentTime");
            OnCurrentTimeInvalidated();
            TimelineClip playRegionCopy = playRegion;
            // Reaching the region end loops; with region 10–20, arriving at frame 20 jumps back to
            // 10. The restart runs asynchronously on a thread-pool thread through delegate
            // BeginInvoke rather than inside this handler.
            if (playRegionCopy != null && player.FrameIndex >= playRegionCopy.EndFrame)
            {
                new Action(delegate()
                {
                    // Pause may have run between queuing and running this action, so the flag is
                    // tested again before restarting.
                    if (IsPlaying) /*check again*/
                    {
                        player.Pause();
                        player.FrameIndex = playRegionCopy.BeginFrame;
                        player.PlayForward();
                    }
                }).BeginInvoke(null, null);
            }
            else
            {
                // Pause the playback if we've reached the end of the video
                if (playRegionCopy == null && player.FrameIndex >= MaxFrameIndex)
                    new Action(Pause).BeginInvoke(null, null);
            }
        }

        private void UpdateForegroundTextures()
        {
            // Textures are unbound from the device before the providers rewrite their surfaces in
            // GetTexture.
            XnaIntegration.XnaBitmapConverter.UnbindAllTextures(graphicsDevice);

            if (videoTextureProviders != null)
                VideoTexture = videoTextureProviders.Select(p => p == null ? null : p.GetTexture()).ToArray();
            if (additionalTextureProviders != null)
                AdditionalTexture = additionalTextureProviders.Select(p => p == null ? null : p.GetTexture()).ToArray();
        }

        /// <summary>
        /// Frame data that exposes the mean background of a channel as its bits.
        /// </summary>
        private sealed class DecodedFrameData : IDecodedFrameData, ILockableBits
        {
            private readonly IImageLikeItemHeaderReadonly itemHeader;

            public DecodedFrameData(IImageLikeItemHeaderReadonly itemHeader)
            {
                this.itemHeader = itemHeader;
            }

            public IImageLikeItemHeaderReadonly ItemHeader
            {
                get { return itemHeader; }
            }

            /// <summary>
            /// Bits are always the header's mean background; AccessBits and LockBits return the
            /// same array, and UnlockBits has nothing to release.
            /// </summary>
            public void AccessBits(Action<byte[]> action)
            {
                action(itemHeader.Background.Mean);
            }

            public byte[] LockBits()
            {
                return itemHeader.Background.Mean;
            }

            public void UnlockBits()
            {
            }
        }

        #region Different Renderers

        /// <summary>
        /// Keeps the last rendered BGR image in a reusable byte buffer and uploads it to a Bgr32
        /// surface only when GetTexture is called.
        /// </summary>
        private sealed class Color_DynamicRgbTexture2DProvider : ChannelTextureProvider, IImageRenderer
        {
            private byte[] bgrBytes;
            private int width;
            private int height;
            private int bgrStride;

            public Color_DynamicRgbTexture2DProvider(GraphicsDevice graphicsDevice)
                    : base(graphicsDevice)
            {
            }

            public override Texture2D GetTexture()
            {
                // Throws until Render has run at least once and set the dimensions.
                if (width <= 0 || height <= 0)
                    throw new InvalidOperationException(Constants.InvalidFrameDimensionsText);
                EnsureSurface(width, height, TextureUsage.AutoGenerateMipMap, SurfaceFormat.Bgr32);
                GetSurface().SetData(bgrBytes, 0, bgrStride, SetDataOptions.Discard);
                return GetSurface();
            }

            public void Render(IProducedImage image)
            {
                if (image == null)
                    throw new ArgumentNullException("image");
                if (image.Info.Format != BitmapFormat.BGR)
                    throw new InvalidOperationException(String.Format(Constants.UnsupportedBitmapFormatText, image.Info.Format));
                width = image.Info.Width;
                height = image.Info.Height;
                // Holds the whole image size in bytes, not a row stride; it is the element count
                // passed to SetData.
                bgrStride = image.Info.ImageSizeInBytes;
                // The buffer only grows: after a 1000-byte image, an 800-byte image reuses it and
                // a 1200-byte one replaces it.
                if (bgrBytes == null || bgrBytes.Length < bgrStride)
                    bgrBytes = new byte[bgrStride];
                image.AccessBits(buffer => Buffer.BlockCopy(buffer, 0, bgrBytes, 0, image.Info.ImageSizeInBytes));
            }
        }

        private sealed partial class Depth_DynamicRgbTexture2DProvider : ChannelTextureProvider, IDecodedRenderer
        {
            /// <summary>
            /// Four floats per pixel, filled by ConvertDepthToBgra and uploaded as a Vector4
            /// surface.
            /// </summary>
            private float[] bgra;
            private int width;
            private int height;

            public Depth_DynamicRgbTexture2DProvider(GraphicsDevice graphicsDevice)
                    : base(graphicsDevice)
            {
            }

            public override Texture2D GetTexture()
            {
                if (width <= 0 || height <= 0)
                    throw new InvalidOperationException(Constants.InvalidFrameDimensionsText);
                EnsureSurface(width, height, TextureUsage.None, SurfaceFormat.Vector4);
                // One Vector4 per pixel, so 320x240 uploads 320 * 240 * 4 = 307200 floats.
                GetSurface().SetData(bgra, 0, width * height * 4, SetDataOptions.None);
                return GetSurface();
            }

            public void Render(IDecodedFrameData imageData)
            {
                // Width and height are set before AccessBits because RenderIntoBuffer passes them
                // to the conversion.
                width = imageData.ItemHeader.Width;
                height = imageData.ItemHeader.Height;
                imageData.AccessBits(RenderIntoBuffer);
            }

            private void RenderIntoBuffer(byte[] input)
            {
                ConvertDepthToBgra(input, width, height);
            }
        }

        #endregion // Different Renderers

        #region Receivers

        /// <summary>
        /// Owns one device texture per provider, created lazily and reused across frames;
        /// subclasses record image data and upload it in GetTexture.
        /// </summary>
        private abstract class ChannelTextureProvider
        {
            private readonly GraphicsDevice graphicsDevice;
            private Texture2D surface;

            public abstract Texture2D GetTexture();

            protected ChannelTextureProvider(GraphicsDevice graphicsDevice)
            {
                if (graphicsDevice == null)
                    throw new ArgumentNullException("graphicsDevice");
                this.graphicsDevice = graphicsDevice;
            }

            protected GraphicsDevice GetDevice()
            {
                return graphicsDevice;
            }

            protected Texture2D GetSurface()
            {
                return surface;
            }

            protected void EnsureSurface(int width, int height, TextureUsage usage, SurfaceFormat format)
            {
                // A missing or disposed surface is created; one whose size, usage or format
                // differs from the request is disposed and replaced, so a resolution change gets a
                // fresh texture.
                if (surface == null || surface.IsDisposed)
                {
                    surface = new Texture2D(GetDevice(), width, height, 0, usage, format);
                }
                else if (surface.Width != width || surface.Height != height ||
                         surface.TextureUsage != usage || surface.Format != format)
                {
                    surface.Dispose();
                    surface = new Texture2D(GetDevice(), width, height, 0, usage, format);
                }
            }
        }
        #endregion // Receivers
    }
}
