/*
 * Plays a recorded multi-camera video file whose channels hold color images, depth maps or both,
 * and exposes each frame as XNA textures on a graphics device. The constructor opens the file,
 * wraps it in a reader and player, derives the layout and image sizes from the channels, attaches
 * a renderer to each channel, pre-renders background textures and collects depth-to-color
 * approximations, and only then subscribes to frame changes. When the video has depth, the depth
 * channels are the primary set, otherwise the color channels are; color becomes the secondary set
 * only when both kinds exist. Each frame change is marshalled to the dispatcher, which refreshes
 * the texture arrays, raises property notifications and either loops the play region or pauses at
 * the end. The isPlaying flag and the volatile playRegion field are shared between the dispatcher
 * thread and thread-pool tasks.
 */
using System;
using System.Linq;
using System.IO;
using System.Windows;
using zalleLixVideo.Player;
using zalleLixVideo;
using System.Windows.Controls;
using zalleLixVideo.Codecs.ImageLike;
using zalleLixVideo.Codecs.ImageLike.Color;
using zalleLixVideo.Codecs.ImageLike.Depth;
using System.Diagnostics.Contracts;
using zalleLixVideo.WpfTools;
using System.Windows.Media;
using Microsoft.Xna.Framework.Graphics;
using telriNor.XnaIntegration;
using velveMex;

namespace telriNor.Video
{
    public partial class VideoPlayer : BasicMediaPlayer, IVideoSource, IVideoPlayer
    {
        #region Fields

        //start of IMediaPlayer
            private readonly string path;
            private readonly VideoReader reader;
            private readonly Player player;
            /// <summary>
            /// Set only by Play and Pause. The restart lambda in OnFrameIndexChanged also reads it
            /// on a worker thread.
            /// </summary>
            private bool isPlaying = false;
            /// <summary>
            /// Written by Play and Pause and read from the dispatcher callback. OnFrameIndexChanged
            /// copies it into a local so one frame's checks all see the same region.
            /// </summary>
            private volatile telriNor.CharacterAnimation.TimelineClip playRegion;
        //end of IMediaPlayer

            private readonly VideoLayout videoLayout;
            /// <summary>
            /// Taken from the depth channels when the video has any, otherwise from the color
            /// channels.
            /// </summary>
            private readonly int primaryWidth;
            private readonly int primaryHeight;

            /// <summary>
            /// These arrays have one slot per camera and are indexed by each channel's ItemIndex.
            /// </summary>
            private readonly TextureProvider[] primaryVideoTextureProviders;
            private readonly RestorableTexture2D[] primaryBackgroundTextures;
            private readonly RestorableTexture2D[] primaryCalibrationBackgroundTextures;
            private readonly IImageLikeItemHeaderReadonly[] primaryVideoHeaders;

            /// <summary>
            /// Stays zero unless the video has both depth and color channels.
            /// </summary>
            private readonly int secondaryWidth;
            private readonly int secondaryHeight;

            /// <summary>
            /// These arrays are null unless the video has both depth and color; otherwise they are
            /// sized and indexed like the primary arrays.
            /// </summary>
            private readonly TextureProvider[] secondaryVideoTextureProviders;
            private readonly RestorableTexture2D[] secondaryBackgroundTextures;
            private readonly IImageLikeItemHeaderReadonly[] secondaryVideoHeaders;
            private readonly GraphicsDevice graphicsDevice;
            private readonly System.Windows.Threading.Dispatcher dispatcher;
            /// <summary>
            /// Holds null until the first frame change, and UpdateForegroundTextures replaces it
            /// with a new array on every frame change.
            /// </summary>
            private Texture2D[] primaryVideoTextures;
            private Texture2D[] secondaryVideoTextures;
            private IDepthToColorApproximation[] depthToColorApproximations;
        #endregion

        public VideoPlayer(string path, GraphicsDevice graphicsDevice, System.Windows.Threading.Dispatcher dispatcher)
        {
            if (String.IsNullOrEmpty(path)) throw new ArgumentOutOfRangeException("Can't load without path");
            if (graphicsDevice == null) throw new ArgumentNullException("Drr!(");
            if (dispatcher == null) throw new ArgumentNullException("Sorry I'm lazy");
            
            this.path = path;
            this.graphicsDevice = graphicsDevice;
            this.dispatcher = dispatcher;


            this.reader = new VideoReader(File.OpenRead(path));
            this.player = new Player(reader, new JpegDecompressorFactory());

            // The order matters: ComputeVideoInfo assigns videoLayout, which
            // CreateTextureProviders and FillDepthToColorApproximations then read.
            ComputeVideoInfo(out videoLayout, out primaryWidth, out primaryHeight, out secondaryWidth, out secondaryHeight);
            CreateTextureProviders(out primaryVideoTextureProviders, out primaryBackgroundTextures, out primaryCalibrationBackgroundTextures,  out primaryVideoHeaders, out secondaryVideoTextureProviders, out secondaryBackgroundTextures, out secondaryVideoHeaders);
            FillDepthToColorApproximations();

            FramesCount = player.FrameCount;
            CurrentFrameIndex = player.FrameIndex;
            // Rounds to whole ticks. For example, 30 fps gives 10,000,000 / 30 = 333,333.33, so
            // TimePerFrame is 333,333 ticks.
            TimePerFrame = new TimeSpan((long)Math.Round(TimeSpan.TicksPerSecond / (double)reader.Header.FramesPerSecond));

            // Attached last, so the handler only runs once the texture providers it reads are in
            // place.
            player.FrameIndexChanged += player_FrameIndexChanged;
        }

        /// <summary>
        /// A null path returns false. The extension comparison ignores case.
        /// </summary>
        public static bool IsFileSupported(string path)
        {
            if (path == null) return false;
            return path.EndsWith(zalleLixVideo.VideoReader.FileExtension, StringComparison.InvariantCultureIgnoreCase);
        }

        public static string GetFileFilter()
        {
            // Builds a file-dialog filter in the usual "description|pattern" form, with the
            // reader's extension used in both halves.
            return "VideoFiles (*" + zalleLixVideo.VideoReader.FileExtension + ")|*" + zalleLixVideo.VideoReader.FileExtension;
        }

        #region Compute video info and create texture providers

        private void ComputeVideoInfo(out VideoLayout videoLayout, out int primaryWidth, out int primaryHeight, out int secondaryWidth, out int secondaryHeight)
        {
            int colorChannelsCount = player.Channels.Count(c => !c.IsDepth);
            int depthChannelsCount = player.Channels.Count(c => c.IsDepth);

            bool colorVideo = colorChannelsCount > 0;
            bool depthVideo = depthChannelsCount > 0;
            bool colorAndDepthVideo = depthVideo && colorVideo;

            // Rejects a file with no channels, or with both kinds but unequal counts, such as 2
            // color channels and 1 depth channel.
            if ((!colorVideo && !depthVideo) || (colorAndDepthVideo && colorChannelsCount != depthChannelsCount))
                throw new InvalidOperationException("Could not play video " + path);

            VideoFormat format = colorAndDepthVideo ? VideoFormat.DepthAndColor : depthVideo ? VideoFormat.Depth : VideoFormat.Color;
            // For example, 2 color and 2 depth channels give DepthAndColor with 2 cameras, while 3
            // depth channels alone give Depth with 3 cameras.
            int camerasCount = Math.Max(colorChannelsCount, depthChannelsCount);
            videoLayout = new VideoLayout(format, camerasCount);

            // Passing depthVideo makes depth the primary size whenever depth exists.
            // ComputeVideoInfo guarantees at least one channel of the requested kind, so First
            // below has an element to return.
            GetVideoSize(depthVideo, out primaryWidth, out primaryHeight);
            if (colorAndDepthVideo)
                GetVideoSize(false, out secondaryWidth, out secondaryHeight);
            else
                secondaryWidth = secondaryHeight = 0;
        }

        /// <summary>
        /// Found out image size for given type of video (depth or color)
        /// Surprise: all video channels of given type should have the same size
        /// </summary>
        private void GetVideoSize(bool isDepth, out int width, out int height)
        {
            // The query is lazy: Distinct and each First call enumerate the channels again.
            // Distinct relies on Pair's equality to merge equal sizes.
            var sizes = from c in player.Channels where c.IsDepth == isDepth select new Pair<int, int>(c.ImageWidth, c.ImageHeight);
            int sizesCount = sizes.Distinct().Count();
            // For example, two channels of the same kind at 640x480 and 320x240 give a count of 2
            // and throw, even when the kind is color.
            if (sizesCount > 1)
                throw new InvalidOperationException("Could not play depth video");

            width = sizes.First().GetFirst();
            height = sizes.First().GetSecond();
        }

        private void CreateTextureProviders(out TextureProvider[] primaryTextureProviders, out RestorableTexture2D[] primaryBackgroundTextures, out RestorableTexture2D[] primaryCalibrationBackgroundTextures, out IImageLikeItemHeaderReadonly[] primaryVideoHeaders,
                                            out TextureProvider[] secondaryTextureProviders, out RestorableTexture2D[] secondaryBackgroundTextures, out IImageLikeItemHeaderReadonly[] secondaryVideoHeaders)
        {
            bool depthVideo = videoLayout.HasDepth;
            bool colorAndDepthVideo = videoLayout.HasBothDepthAndColor;
            int camerasCount = videoLayout.CamerasCount;

            primaryTextureProviders = new TextureProvider[camerasCount];
            primaryBackgroundTextures = new RestorableTexture2D[camerasCount];
            primaryCalibrationBackgroundTextures = new RestorableTexture2D[camerasCount];
            primaryVideoHeaders = new IImageLikeItemHeaderReadonly[camerasCount];

            // Each channel is stored at its ItemIndex. An index outside [0, camerasCount) throws
            // IndexOutOfRangeException, and a duplicate index overwrites the earlier entry.
            foreach (VideoChannel channel in player.Channels.Where(c => c.IsDepth == depthVideo))
            {
                primaryTextureProviders[channel.ItemIndex] = CreateRenderer(channel);
                // For color channels, true selects the mean background and false the max
                // background. For depth channels, the flag is not read and both textures come from
                // the mean background.
                primaryBackgroundTextures[channel.ItemIndex] = CreateBackgroundTexture(channel, true);
                primaryCalibrationBackgroundTextures[channel.ItemIndex] = CreateBackgroundTexture(channel, false);
                primaryVideoHeaders[channel.ItemIndex] = channel.ItemHeader;
            }

            if (colorAndDepthVideo)
            {
                secondaryTextureProviders = new TextureProvider[camerasCount];
                secondaryBackgroundTextures = new RestorableTexture2D[camerasCount];
                secondaryVideoHeaders = new IImageLikeItemHeaderReadonly[camerasCount];

                // Only color channels go here, so the secondary set gets no calibration background
                // texture.
                foreach (VideoChannel channel in player.Channels.Where(c => c.IsDepth == false))
                {
                    secondaryTextureProviders[channel.ItemIndex] = CreateRenderer(channel);
                    secondaryBackgroundTextures[channel.ItemIndex] = CreateBackgroundTexture(channel, true);
                    secondaryVideoHeaders[channel.ItemIndex] = channel.ItemHeader;
                }
            }
            else
            {
                secondaryTextureProviders = null;
                secondaryBackgroundTextures = null;
                secondaryVideoHeaders = null;
            }
        }

        /// <summary>
        /// Stores the new renderer in channel.Renderer, which CreateBackgroundTexture reads back,
        /// and also returns it for the provider arrays.
        /// </summary>
        private TextureProvider CreateRenderer(VideoChannel channel)
        {

            TextureProvider result;
            if (!channel.IsDepth)
                result = new ImageRenderer(graphicsDevice);
            else
                result = new DepthRenderer(graphicsDevice);

            channel.Renderer = result;
            return result; 
        }

        /// <summary>
        /// Renders the channel's stored background through its own renderer and wraps the
        /// renderer's current texture. For depth, DecodedFrame presents Background.Mean as the
        /// frame bits; for color, the chosen byte array is copied into a producer buffer and turned
        /// into an image first.
        /// </summary>
        private RestorableTexture2D CreateBackgroundTexture(VideoChannel channel, bool trueForMeanFalseForMax)
        {

            // Returns null when no renderer is attached to the channel.
            if (channel.Renderer == null) return null;
            if (channel.IsDepth)
            {
                DepthRenderer provider = channel.Renderer as DepthRenderer;
                provider.Render(new DecodedFrame(channel.ItemHeader));
                return new RestorableTexture2D(provider.GetTexture());
            }
            else
            {
                ImageRenderer provider = channel.Renderer as ImageRenderer;
                byte[] bitmap3ChannelsRgbBytes = trueForMeanFalseForMax ? channel.ItemHeader.Background.Mean : channel.ItemHeader.Background.Max;
                ILockableBits sourceBuffer = channel.Producer.CreateSourceBuffer();
                // Copies exactly the background array's length, so the producer's buffer must be
                // at least that large.
                sourceBuffer.AccessBits(bits => Buffer.BlockCopy(bitmap3ChannelsRgbBytes, 0, bits, 0, bitmap3ChannelsRgbBytes.Length));
                channel.Producer.ProduceImageFromBuffer(sourceBuffer);
                provider.Render(channel.Producer.LastImage);
                return new RestorableTexture2D(provider.GetTexture());
            }
        }

        #endregion

        #region IMediaPlayer

        public override bool IsPlaying
        {
            get { return isPlaying; }
        }

        /// <summary>
        /// The region is stored even when playback is already running, so a running play switches
        /// to the new loop range without reseeking.
        /// </summary>
        public override void Play(telriNor.CharacterAnimation.TimelineClip region)
        {
            this.playRegion = region;

            if (!IsPlaying)
            {
                int begin = playRegion != null ? playRegion.BeginFrame : 0;
                int end = playRegion != null ? playRegion.EndFrame : MaxFrameIndex;

                // The end is exclusive. With BeginFrame 10 and EndFrame 50, a current frame of 50
                // counts as outside, so playback seeks to 10. With no region, a player sitting on
                // MaxFrameIndex restarts from 0.
                bool notInsideRegion = player.FrameIndex < begin || end <= player.FrameIndex;
                if (notInsideRegion)
                {
                    player.FrameIndex = begin;
                }

                player.PlayForward();
                isPlaying = true;
                OnPropertyChanged("IsPlaying");
            }
        }

        /// <summary>
        /// Clearing playRegion stops OnFrameIndexChanged from looping a region after the pause.
        /// </summary>
        public override void Pause()
        {
            if (IsPlaying)
            {
                player.Pause();
                playRegion = null;
                isPlaying = false;
                OnPropertyChanged("IsPlaying");
            }
        }

        /// <summary>
        /// The isPlaying flag is left as it is, and playback resumes only if it was set. The frame
        /// index is passed through without a range check.
        /// </summary>
        public override void Seek(int frameIndex)
        {
            player.Pause();
            player.FrameIndex = frameIndex;
            if (IsPlaying)
                player.PlayForward();
        }

        public override bool SupportsAccurateSeeking { get { return true; } }

        #endregion

        #region VideoPlayer And Video info

        public string Path { get { return path; } }
        public VideoLayout VideoLayout { get { return videoLayout; } }

        public int PrimaryVideoWidth { get { return primaryWidth; } }
        public int PrimaryVideoHeight { get { return primaryHeight; } }
        public Texture2D[] PrimaryVideoTextures
        {
            get { return primaryVideoTextures; }
            private set { primaryVideoTextures = value; }
        }

        public RestorableTexture2D[] PrimaryBackgroundTextures { get { return primaryBackgroundTextures; } }

        public RestorableTexture2D[] PrimaryCalibrationBackgroundTextures { get { return primaryCalibrationBackgroundTextures; } }

        public IImageLikeItemHeaderReadonly[] PrimaryVideoHeaders { get { return primaryVideoHeaders; } }

        public int SecondaryVideoWidth { get { return secondaryWidth; } }
        public int SecondaryVideoHeight { get { return secondaryHeight; } }
        public Texture2D[] SecondaryVideoTextures
        {
            get { return secondaryVideoTextures; }
            private set { secondaryVideoTextures = value; }
        }

        public RestorableTexture2D[] SecondaryBackgroundTextures { get { return secondaryBackgroundTextures; } }
        public IImageLikeItemHeaderReadonly[] SecondaryVideoHeaders { get { return secondaryVideoHeaders; } }

        public IDepthToColorApproximation[] DepthToColorApproximations
        {
            get { return depthToColorApproximations; }
            private set { depthToColorApproximations = value; }
        }

        /// <summary>
        /// Builds one slot per camera. Color channels, depth headers that are not DepthItemHeader,
        /// and out-of-range camera indices leave their slots null.
        /// </summary>
        private void FillDepthToColorApproximations()
        {
            var result = new IDepthToColorApproximation[videoLayout.CamerasCount];

            VideoChannel depthChannel;
            foreach (VideoChannel channel in player.Channels)
            {
                depthChannel = channel;
                if (!depthChannel.IsDepth) continue;
                if (!(depthChannel.ItemHeader is DepthItemHeader)) continue;

                int camIndex = depthChannel.ItemIndex;
                // For an array, Count() equals Length, so this skips indices that have no slot.
                if (camIndex < 0 || camIndex >= result.Count()) continue;

                result[camIndex] = ((DepthItemHeader)depthChannel.ItemHeader).DepthToColorApproximation;
            }
            DepthToColorApproximations = result;
        }

        #endregion

        #region digested event handling

        /// <summary>
        /// Runs on whatever thread the player raises the event on. BeginInvoke queues the work on
        /// the dispatcher without waiting for it.
        /// </summary>
        void player_FrameIndexChanged(object sender, EventArgs e)
        {
            dispatcher.BeginInvoke(new Action(OnFrameIndexChanged));
        }

        private void OnFrameIndexChanged()
        {
            // Textures are refreshed before the notifications, so listeners reacting to
            // CurrentFrame see the new frame's textures.
            UpdateForegroundTextures();
            CurrentFrameIndex = player.FrameIndex;
            OnPropertyChanged("CurrentFrame");
            OnPropertyChanged("IsPlaying");
            OnCurrentTimeInvalidated();
            var region = playRegion;
            if (region != null)
            {
                // Reaching or passing EndFrame restarts from BeginFrame. The restart checks
                // IsPlaying again when it runs, so a Pause issued in between wins.
                if (player.FrameIndex >= region.EndFrame)
                {
                    Action restartAction = () =>
                    {
                        if (IsPlaying)
                        {
                            player.Pause();
                            player.FrameIndex = region.BeginFrame;
                            player.PlayForward();
                        }
                    };
                    // Runs on a thread-pool thread rather than the dispatcher thread, so several
                    // frame changes may be handled before the seek takes effect.
                    System.Threading.Tasks.Task.Run(restartAction);
                }
            }
            else 
            if (region == null && player.FrameIndex >= MaxFrameIndex)
            {
                Action pause = Pause;
                System.Threading.Tasks.Task.Run(pause);
            }
        }


        private void UpdateForegroundTextures()
        {
            // Unbinds all textures from the device first, so the SetData calls inside each
            // GetTexture below act on textures that are not set on the device.
            XnaBitmapConverter.UnbindAllTextures(graphicsDevice);

            if (primaryVideoTextureProviders != null)
                PrimaryVideoTextures = primaryVideoTextureProviders.Select(p => p == null ? null : p.GetTexture()).ToArray();

            if (secondaryVideoTextureProviders != null)
                SecondaryVideoTextures = secondaryVideoTextureProviders.Select(p => p == null ? null : p.GetTexture()).ToArray();
        }

        #endregion

        #region Texture providers

        /// <summary>
        /// Each provider owns one reusable texture that it recreates only when needed. GetTexture
        /// overwrites that texture's contents with the latest rendered data.
        /// </summary>
        private abstract class TextureProvider
        {
            private readonly GraphicsDevice graphicsDevice;
            private Texture2D texture;

            public abstract Texture2D GetTexture();

            protected TextureProvider(GraphicsDevice graphicsDevice)
            {
                if (graphicsDevice == null) throw new ArgumentNullException("Drr!(");
                this.graphicsDevice = graphicsDevice;
            }

            protected GraphicsDevice GetDevice()
            {
                return graphicsDevice;
            }

            protected Texture2D GetCurrentTexture()
            {
                return texture;
            }

            /// <summary>
            /// The texture is kept while its size, usage and format match. Otherwise the old one is
            /// disposed and a new one is created with a level count of 0.
            /// </summary>
            protected void EnsureTexture(int width, int height, TextureUsage usage, SurfaceFormat format)
            {
                if (texture == null || texture.IsDisposed)
                {
                    texture = new Texture2D(GetDevice(), width, height, 0, usage, format);
                    return;
                }
                if (texture.Width != width || texture.Height != height || texture.TextureUsage != usage || texture.Format != format)
                {
                    texture.Dispose();
                    texture = new Texture2D(GetDevice(), width, height, 0, usage, format);
                }
            }
        }

        /// <summary>
        /// Adapts a header into frame data whose bits are the header's mean background. UnlockBits
        /// does nothing because no buffer is locked.
        /// </summary>
        private sealed class DecodedFrame : IDecodedFrameData, ILockableBits
        {
            private readonly IImageLikeItemHeaderReadonly itemHeader;

            public DecodedFrame(IImageLikeItemHeaderReadonly itemHeader)
            {
                this.itemHeader = itemHeader;
            }

            public IImageLikeItemHeaderReadonly ItemHeader
            {
                get { return itemHeader; }
            }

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

        private sealed partial class DepthRenderer : TextureProvider, IDecodedRenderer
        {
            private float[] depthData;
            private int width;
            private int height;

            public DepthRenderer(GraphicsDevice graphicsDevice)
                : base(graphicsDevice)
            {
            }

            /// <summary>
            /// Render must run first. The Vector4 format takes four floats per pixel, so depthData
            /// must hold width*height*4 floats; for example, 640x480 needs 1,228,800.
            /// </summary>
            public override Texture2D GetTexture()
            {
                if (width <= 0 || height <= 0)
                    throw new InvalidOperationException("Nothing has been rendered yet");

                EnsureTexture(width, height, TextureUsage.None, SurfaceFormat.Vector4);
                GetCurrentTexture().SetData<float>(depthData, 0, width * height * 4, SetDataOptions.None);
                return GetCurrentTexture();
            }

            /// <summary>
            /// The cast requires the frame to also implement ILockableBits, as DecodedFrame does.
            /// </summary>
            public void Render(IDecodedFrameData frame)
            {
                width = frame.ItemHeader.Width;
                height = frame.ItemHeader.Height;
                ((ILockableBits)frame).AccessBits(bits => ConvertDepth(bits, width, height));
            }
        }

        private sealed class ImageRenderer : TextureProvider, IImageRenderer
        {
            private byte[] imageBytes;
            private int width;
            private int height;
            private int imageSize;

            public ImageRenderer(GraphicsDevice graphicsDevice)
                : base(graphicsDevice)
            {
            }

            /// <summary>
            /// Render must run first. Only Bgr32 data reaches this point, and it is uploaded with
            /// Discard and automatic mipmap generation.
            /// </summary>
            public override Texture2D GetTexture()
            {
                if (width <= 0 || height <= 0)
                    throw new InvalidOperationException("Nothing has been rendered yet");

                EnsureTexture(width, height, TextureUsage.AutoGenerateMipMap, SurfaceFormat.Bgr32);
                GetCurrentTexture().SetData<byte>(imageBytes, 0, imageSize, SetDataOptions.Discard);
                return GetCurrentTexture();
            }

            public void Render(IProducedImage image)
            {
                if (image == null) throw new ArgumentNullException("image");
                if (image.Info.Format != BitmapFormat.Bgr32)
                    throw new InvalidOperationException(string.Format("Unsupported image format {0}", image.Info.Format));

                width = image.Info.Width;
                height = image.Info.Height;
                imageSize = image.Info.ImageSizeInBytes;
                // The buffer only grows. A smaller later image reuses it, and imageSize limits how
                // many bytes are uploaded.
                if (imageBytes == null || imageBytes.Length < imageSize)
                    imageBytes = new byte[imageSize];

                ((ILockableBits)image).AccessBits(bits => Buffer.BlockCopy(bits, 0, imageBytes, 0, image.Info.ImageSizeInBytes));
            }
        }

        #endregion
    }
}
