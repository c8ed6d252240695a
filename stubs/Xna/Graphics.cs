// Stand-in for XNA Game Studio 3.1 (Microsoft.Xna.Framework), which no registry serves: a renderer with
// no window and no GPU. Resources keep the data set into them; drawing, Clear and Present do nothing.
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace Microsoft.Xna.Framework.Graphics
{
    public enum SurfaceFormat { Color, Bgr32, Single, HalfVector2, HalfVector4, Vector2, Vector4 }
    [Flags] public enum TextureUsage { None = 0, AutoGenerateMipMap = 0x400 }
    public enum TextureFilter { Linear }
    public enum ImageFileFormat { Bmp, Jpg, Tga, Png, Dds, Ppm, Dib, Hdr, Pfm }
    public enum MultiSampleType { None, TwoSamples = 2, FourSamples = 4 }
    public enum RenderTargetUsage { PreserveContents }
    public enum DepthFormat { Depth16, Depth24Stencil8 }
    public enum DeviceType { Hardware, NullReference }
    public enum PresentInterval { Immediate }
    public enum GraphicsDeviceStatus { Normal, Lost, NotReset }
    [Flags] public enum ClearOptions { Target = 1, DepthBuffer = 2 }
    public enum SetDataOptions { None, Discard }
    public enum BufferUsage { None, WriteOnly = 8 }
    public enum IndexElementSize { SixteenBits, ThirtyTwoBits }
    public enum CullMode { None, CullClockwiseFace, CullCounterClockwiseFace }
    public enum FillMode { Solid }
    public enum ColorWriteChannels { Red = 1, Green = 2, Blue = 4, Alpha = 8, All = 15 }
    public enum Blend { One, SourceAlpha, InverseSourceAlpha }
    public enum BlendFunction { Add }
    public enum PrimitiveType { PointList, LineList, LineStrip, TriangleList }

    public abstract class GraphicsResource : IDisposable
    {
        internal byte[] store;
        public GraphicsDevice GraphicsDevice { get; internal set; }
        public bool IsDisposed { get; private set; }
        public event EventHandler Disposing;
        public void Dispose()
        {
            Disposing?.Invoke(this, EventArgs.Empty);
            IsDisposed = true;
        }

        // Copies rows of a rectangle (rowBytes * rows) between the store and a typed array.
        internal void Copy<T>(bool set, T[] data, int startIndex, int elementCount, int offset = 0, int rowBytes = -1, int rows = 1, int pitch = 0) where T : struct
        {
            Span<byte> bytes = MemoryMarshal.AsBytes(data.AsSpan(startIndex, elementCount));
            if (rowBytes < 0)
                rowBytes = bytes.Length;
            for (int y = 0; y < rows; y++)
            {
                Span<byte> s = store.AsSpan(offset + y * pitch, rowBytes), b = bytes.Slice(y * rowBytes, rowBytes);
                if (set)
                    b.CopyTo(s);
                else
                    s.CopyTo(b);
            }
        }
    }

    public abstract class Texture : GraphicsResource { }

    public class Texture2D : Texture
    {
        /// <summary>
        /// numberLevels is ignored and only one level of storage is kept, while XNA creates the
        /// requested mip levels.
        /// </summary>
        public Texture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, TextureUsage usage, SurfaceFormat format)
        {
            GraphicsDevice = graphicsDevice;
            Width = width;
            Height = height;
            TextureUsage = usage;
            Format = format;
            store = new byte[width * height * ElementSize(format)];
        }

        public int Width { get; }
        public int Height { get; }
        public SurfaceFormat Format { get; }
        public TextureUsage TextureUsage { get; }

        internal static int ElementSize(SurfaceFormat f) => f switch { SurfaceFormat.HalfVector4 or SurfaceFormat.Vector2 => 8, SurfaceFormat.Vector4 => 16, _ => 4 };

        public void SetData<T>(T[] data) where T : struct => Copy(true, data, 0, data.Length);
        public void SetData<T>(T[] data, int startIndex, int elementCount, SetDataOptions options) where T : struct => Copy(true, data, startIndex, elementCount);
        /// <summary>
        /// The level argument is ignored, so every level writes into the single top-level store.
        /// XNA writes the named mip level instead.
        /// </summary>
        public void SetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount, SetDataOptions options) where T : struct => CopyRect(true, rect, data, startIndex, elementCount);
        public void GetData<T>(T[] data) where T : struct => Copy(false, data, 0, data.Length);
        public void GetData<T>(int level, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct => CopyRect(false, rect, data, startIndex, elementCount);

        void CopyRect<T>(bool set, Rectangle? rect, T[] data, int startIndex, int elementCount) where T : struct
        {
            Rectangle r = rect ?? new Rectangle(0, 0, Width, Height);
            int size = ElementSize(Format);
            Copy(set, data, startIndex, elementCount, (r.Y * Width + r.X) * size, r.Width * size, r.Height, Width * size);
        }

        /// <summary>
        /// Does nothing, so no lower levels ever hold data, unlike XNA, which fills the mip chain
        /// from the top level.
        /// </summary>
        public void GenerateMipMaps(TextureFilter filterType) { }

        // No image decoder here: a BMP, PNG or JPEG file gives a blank Color texture of its size, anything else 1x1.
        public static Texture2D FromFile(GraphicsDevice graphicsDevice, string filename)
        {
            byte[] f = File.ReadAllBytes(filename);
            int w = 1, h = 1;
            if (f.Length > 26 && f[0] == 'B' && f[1] == 'M')
                (w, h) = (BitConverter.ToInt32(f, 18), Math.Abs(BitConverter.ToInt32(f, 22)));
            else if (f.Length > 24 && f[1] == 'P' && f[2] == 'N' && f[3] == 'G')
                (w, h) = (BigEndian(f, 16, 4), BigEndian(f, 20, 4));
            else if (f.Length > 4 && f[0] == 0xFF && f[1] == 0xD8)
            {
                // Walks the JPEG segments to the frame header (SOF0..SOF15 but DHT, JPG, DAC).
                for (int i = 2; i + 9 < f.Length; i += 2 + BigEndian(f, i + 2, 2))
                {
                    int m = f[i + 1];
                    if (m >= 0xC0 && m <= 0xCF && m != 0xC4 && m != 0xC8 && m != 0xCC)
                    {
                        (w, h) = (BigEndian(f, i + 7, 2), BigEndian(f, i + 5, 2));
                        break;
                    }
                }
            }
            return new Texture2D(graphicsDevice, w, h, 1, TextureUsage.None, SurfaceFormat.Color);
        }

        static int BigEndian(byte[] b, int index, int count)
        {
            int v = 0;
            for (int k = 0; k < count; k++)
                v = v << 8 | b[index + k];
            return v;
        }
    }

    public class ResolveTexture2D : Texture2D
    {
        public ResolveTexture2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format)
            : base(graphicsDevice, width, height, numberLevels, TextureUsage.None, format) { }
    }

    public abstract class RenderTarget : GraphicsResource
    {
        public int Width { get; protected set; }
        public int Height { get; protected set; }
        public SurfaceFormat Format { get; protected set; }
        public MultiSampleType MultiSampleType { get; protected set; }
        public int MultiSampleQuality { get; protected set; }
        public RenderTargetUsage RenderTargetUsage { get; protected set; }
    }

    // The texture a render target resolves to is the target's own storage, so GetData reads what SetData wrote.
    public class RenderTarget2D : RenderTarget
    {
        readonly Texture2D texture;

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format, MultiSampleType multiSampleType, int multiSampleQuality, RenderTargetUsage usage)
        {
            GraphicsDevice = graphicsDevice;
            Width = width;
            Height = height;
            Format = format;
            MultiSampleType = multiSampleType;
            MultiSampleQuality = multiSampleQuality;
            RenderTargetUsage = usage;
            texture = new Texture2D(graphicsDevice, width, height, numberLevels, TextureUsage.None, format);
        }

        public RenderTarget2D(GraphicsDevice graphicsDevice, int width, int height, int numberLevels, SurfaceFormat format, RenderTargetUsage usage)
            : this(graphicsDevice, width, height, numberLevels, format, MultiSampleType.None, 0, usage) { }

        public Texture2D GetTexture() => texture;
    }

    public class DepthStencilBuffer : GraphicsResource
    {
        /// <summary>
        /// Width, height and the multisample arguments are dropped, and no size is kept, unlike
        /// XNA's buffer, which exposes its Width and Height.
        /// </summary>
        public DepthStencilBuffer(GraphicsDevice graphicsDevice, int width, int height, DepthFormat format, MultiSampleType multiSampleType, int multiSampleQuality)
        {
            GraphicsDevice = graphicsDevice;
            Format = format;
        }

        public DepthStencilBuffer(GraphicsDevice graphicsDevice, int width, int height, DepthFormat format)
            : this(graphicsDevice, width, height, format, MultiSampleType.None, 0) { }

        public DepthFormat Format { get; }
    }

    public class VertexBuffer : GraphicsResource
    {
        public VertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage)
        {
            GraphicsDevice = graphicsDevice;
            store = new byte[sizeInBytes];
        }

        public int SizeInBytes => store.Length;
        public void SetData<T>(T[] data) where T : struct => Copy(true, data, 0, data.Length);
        public void GetData<T>(T[] data) where T : struct => Copy(false, data, 0, data.Length);
        public void GetData<T>(T[] data, int startIndex, int elementCount) where T : struct => Copy(false, data, startIndex, elementCount);
    }

    public class DynamicVertexBuffer : VertexBuffer
    {
        public DynamicVertexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage) : base(graphicsDevice, sizeInBytes, usage) { }
        public void SetData<T>(T[] data, int startIndex, int elementCount, SetDataOptions options) where T : struct => Copy(true, data, startIndex, elementCount);
    }

    public class IndexBuffer : GraphicsResource
    {
        /// <summary>
        /// elementSize is ignored and not kept, while XNA exposes it as the buffer's
        /// IndexElementSize.
        /// </summary>
        public IndexBuffer(GraphicsDevice graphicsDevice, int sizeInBytes, BufferUsage usage, IndexElementSize elementSize)
        {
            GraphicsDevice = graphicsDevice;
            store = new byte[sizeInBytes];
        }

        public int SizeInBytes => store.Length;
        public void SetData<T>(T[] data) where T : struct => Copy(true, data, 0, data.Length);
        public void GetData<T>(T[] data) where T : struct => Copy(false, data, 0, data.Length);
    }

    public sealed class GraphicsAdapter
    {
        public static GraphicsAdapter DefaultAdapter { get; } = new GraphicsAdapter();

        // No multisampling here: only MultiSampleType.None is reported as available.
        public bool CheckDeviceMultiSampleType(DeviceType deviceType, SurfaceFormat surfaceFormat, bool isFullScreen, MultiSampleType sampleType, out int qualityLevels)
        {
            qualityLevels = sampleType == MultiSampleType.None ? 1 : 0;
            return sampleType == MultiSampleType.None;
        }
    }

    // Never thrown here: the device is never lost.
    public class DeviceLostException : Exception { }

    public sealed class GraphicsDeviceCreationParameters
    {
        internal GraphicsDeviceCreationParameters(GraphicsAdapter adapter) => Adapter = adapter;
        public GraphicsAdapter Adapter { get; }
    }

    // Reports shader model 3 on both units, so the program's capability checks pass.
    public sealed class GraphicsDeviceCapabilities
    {
        public Version PixelShaderVersion { get; } = new Version(3, 0);
        public Version VertexShaderVersion { get; } = new Version(3, 0);
        /// <summary>
        /// This is a fixed value in this stub. XNA reports the limit of the actual adapter.
        /// </summary>
        public int MaxTextureWidth => 4096;
    }

    public class PresentationParameters
    {
        public int BackBufferWidth { get; set; }
        public int BackBufferHeight { get; set; }
        public bool EnableAutoDepthStencil { get; set; }
        public DepthFormat AutoDepthStencilFormat { get; set; }
        public MultiSampleType MultiSampleType { get; set; }
        public int MultiSampleQuality { get; set; }
        public PresentInterval PresentationInterval { get; set; }
        public RenderTargetUsage RenderTargetUsage { get; set; }
        public IntPtr DeviceWindowHandle { get; set; }
        public bool IsFullScreen { get; set; }
        internal PresentationParameters Clone() => (PresentationParameters)MemberwiseClone();
    }

    public struct Viewport
    {
        public int X, Y, Width, Height;
        public Rectangle Bounds => new Rectangle(X, Y, Width, Height);
        public float AspectRatio => Height == 0 ? 0 : (float)Width / Height;

        /// <summary>
        /// Z passes through unscaled. This equals XNA's result only for the default 0 to 1 depth
        /// range, since this Viewport has no MinDepth or MaxDepth.
        /// </summary>
        public Vector3 Project(Vector3 source, Matrix projection, Matrix view, Matrix world)
        {
            Vector4 v = Transform(new Vector4(source, 1), world * view * projection);
            return new Vector3((v.X + 1) * 0.5f * Width + X, (1 - v.Y) * 0.5f * Height + Y, v.Z);
        }

        public Vector3 Unproject(Vector3 source, Matrix projection, Matrix view, Matrix world)
        {
            Vector4 v = new Vector4((source.X - X) / Width * 2 - 1, 1 - (source.Y - Y) / Height * 2, source.Z, 1);
            v = Transform(v, Matrix.Invert(world * view * projection));
            return new Vector3(v.X, v.Y, v.Z);
        }

        // Transforms and divides by w.
        static Vector4 Transform(Vector4 v, Matrix m)
        {
            System.Numerics.Vector4 r = System.Numerics.Vector4.Transform(v.N(), m.N());
            return (r / r.W).X();
        }
    }

    public sealed class TextureCollection
    {
        readonly Texture[] items = new Texture[16];
        public Texture this[int index] { get => items[index]; set => items[index] = value; }
    }

    public sealed class VertexStream
    {
        /// <summary>
        /// Stores nothing, whereas XNA binds the buffer, offset and stride to the stream for later
        /// draws.
        /// </summary>
        public void SetSource(VertexBuffer vb, int offsetInBytes, int vertexStride) { }
        public void SetFrequency(int frequency) { }
        public void SetFrequencyOfIndexData(int frequency) { }
        public void SetFrequencyOfInstanceData(int frequency) { }
    }

    public sealed class VertexStreamCollection
    {
        readonly VertexStream[] items = { new VertexStream(), new VertexStream(), new VertexStream(), new VertexStream() };
        public VertexStream this[int index] => items[index];
    }

    public class GraphicsDevice : IDisposable
    {
        readonly RenderTarget[] targets = new RenderTarget[4];

        // Works with any window handle, IntPtr.Zero included: nothing is shown.
        public GraphicsDevice(GraphicsAdapter adapter, DeviceType deviceType, IntPtr renderWindowHandle, PresentationParameters presentationParameters)
        {
            CreationParameters = new GraphicsDeviceCreationParameters(adapter);
            Apply(presentationParameters);
        }

        public PresentationParameters PresentationParameters { get; private set; }
        public GraphicsDeviceCreationParameters CreationParameters { get; }
        public GraphicsDeviceCapabilities GraphicsDeviceCapabilities { get; } = new GraphicsDeviceCapabilities();
        public GraphicsDeviceStatus GraphicsDeviceStatus => GraphicsDeviceStatus.Normal;
        public RenderState RenderState { get; } = new RenderState();
        public TextureCollection Textures { get; } = new TextureCollection();
        public TextureCollection VertexTextures { get; } = new TextureCollection();
        public VertexStreamCollection Vertices { get; } = new VertexStreamCollection();
        public IndexBuffer Indices { get; set; }
        public VertexDeclaration VertexDeclaration { get; set; }
        public DepthStencilBuffer DepthStencilBuffer { get; set; }
        public Viewport Viewport { get; set; }

        // The device is never lost here.
        public event EventHandler DeviceLost { add { } remove { } }
        public event EventHandler DeviceReset;

        void Apply(PresentationParameters pp)
        {
            PresentationParameters = pp.Clone();
            Viewport = BackBufferViewport;
            if (pp.EnableAutoDepthStencil)
                DepthStencilBuffer = new DepthStencilBuffer(this, Viewport.Width, Viewport.Height, pp.AutoDepthStencilFormat, pp.MultiSampleType, pp.MultiSampleQuality);
        }

        Viewport BackBufferViewport => new Viewport { Width = Math.Max(1, PresentationParameters.BackBufferWidth), Height = Math.Max(1, PresentationParameters.BackBufferHeight) };

        public void Reset(PresentationParameters presentationParameters)
        {
            Apply(presentationParameters);
            DeviceReset?.Invoke(this, EventArgs.Empty);
        }

        // Setting target 0 sets the viewport to the target's size, or back to the back buffer's.
        public void SetRenderTarget(int renderTargetIndex, RenderTarget2D renderTarget)
        {
            targets[renderTargetIndex] = renderTarget;
            if (renderTargetIndex == 0)
                Viewport = renderTarget == null ? BackBufferViewport : new Viewport { Width = renderTarget.Width, Height = renderTarget.Height };
        }

        public RenderTarget GetRenderTarget(int renderTargetIndex) => targets[renderTargetIndex];

        public void Clear(Color color) { }
        public void Clear(ClearOptions options, Color color, float depth, int stencil) { }
        /// <summary>
        /// Leaves resolveTarget's data as it was, unlike XNA, which copies the back buffer into it.
        /// </summary>
        public void ResolveBackBuffer(ResolveTexture2D resolveTarget) { }
        public void Present() { }
        public void Present(Rectangle? sourceRectangle, Rectangle? destinationRectangle, IntPtr overrideWindowHandle) { }
        public void DrawPrimitives(PrimitiveType primitiveType, int startVertex, int primitiveCount) { }
        public void DrawIndexedPrimitives(PrimitiveType primitiveType, int baseVertex, int minVertexIndex, int numVertices, int startIndex, int primitiveCount) { }
        public void DrawUserPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int primitiveCount) where T : struct { }
        public void DrawUserIndexedPrimitives<T>(PrimitiveType primitiveType, T[] vertexData, int vertexOffset, int numVertices, int[] indexData, int indexOffset, int primitiveCount) where T : struct { }

        /// <summary>
        /// Frees nothing here, while XNA releases the device and the resources made on it.
        /// </summary>
        public void Dispose() { }
    }

    // Plain settable state; nothing reads it.
    public class RenderState
    {
        public bool AlphaBlendEnable { get; set; }
        public Blend SourceBlend { get; set; }
        public Blend DestinationBlend { get; set; }
        public BlendFunction AlphaBlendOperation { get; set; }
        public ColorWriteChannels ColorWriteChannels { get; set; }
        public bool DepthBufferEnable { get; set; }
        public bool DepthBufferWriteEnable { get; set; }
        public bool StencilEnable { get; set; }
        public bool MultiSampleAntiAlias { get; set; }
        public CullMode CullMode { get; set; }
        public FillMode FillMode { get; set; }
        public float PointSize { get; set; }
    }

    public class VertexDeclaration : GraphicsResource
    {
        readonly VertexElement[] elements;

        public VertexDeclaration(GraphicsDevice graphicsDevice, VertexElement[] elements)
        {
            GraphicsDevice = graphicsDevice;
            this.elements = (VertexElement[])elements.Clone();
        }

        public VertexElement[] GetVertexElements() => (VertexElement[])elements.Clone();
    }

    public enum VertexElementFormat { Single, Vector2, Vector3, Vector4, Color, Byte4, HalfVector4 = 15 }
    public enum VertexElementMethod { Default }
    public enum VertexElementUsage { Position, BlendWeight, BlendIndices, Normal, TextureCoordinate = 5, Color = 10 }

    public struct VertexElement
    {
        readonly short stream, offset;
        readonly VertexElementFormat format;
        readonly VertexElementUsage usage;
        readonly byte usageIndex;

        public VertexElement(short stream, short offset, VertexElementFormat elementFormat, VertexElementMethod elementMethod, VertexElementUsage elementUsage, byte usageIndex)
        {
            this.stream = stream;
            this.offset = offset;
            format = elementFormat;
            usage = elementUsage;
            this.usageIndex = usageIndex;
        }
    }

    public struct VertexPositionColor
    {
        public Vector3 Position;
        public Color Color;
        public VertexPositionColor(Vector3 position, Color color) { Position = position; Color = color; }
        public const int SizeInBytes = 16;
        public static readonly VertexElement[] VertexElements = { E(0, VertexElementFormat.Vector3, VertexElementUsage.Position), E(12, VertexElementFormat.Color, VertexElementUsage.Color) };
        internal static VertexElement E(short offset, VertexElementFormat format, VertexElementUsage usage) => new VertexElement(0, offset, format, VertexElementMethod.Default, usage, 0);
    }

    public struct VertexPositionNormalTexture
    {
        public Vector3 Position, Normal;
        public Vector2 TextureCoordinate;
    }

    public struct VertexPositionColorTexture
    {
        public static readonly VertexElement[] VertexElements = { VertexPositionColor.VertexElements[0], VertexPositionColor.VertexElements[1], VertexPositionColor.E(16, VertexElementFormat.Vector2, VertexElementUsage.TextureCoordinate) };
    }

    public enum SpriteBlendMode { None, AlphaBlend, Additive }
    public enum SpriteSortMode { Deferred }
    public enum SaveStateMode { None, SaveState }
    public enum SpriteEffects { None }

    public class SpriteBatch : GraphicsResource
    {
        public SpriteBatch(GraphicsDevice graphicsDevice) => GraphicsDevice = graphicsDevice;
        public void Begin(SpriteBlendMode blendMode) { }
        public void Begin(SpriteBlendMode blendMode, SpriteSortMode sortMode, SaveStateMode stateMode) { }
        public void Draw(Texture2D texture, Vector2 position, Color color) { }
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Color color) { }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color) { }
        public void Draw(Texture2D texture, Rectangle destinationRectangle, Rectangle? sourceRectangle, Color color) { }
        public void Draw(Texture2D texture, Vector2 position, Rectangle? sourceRectangle, Color color, float rotation, Vector2 origin, float scale, SpriteEffects effects, float layerDepth) { }
        public void DrawString(SpriteFont spriteFont, string text, Vector2 position, Color color) { }
        public void End() { }
    }

    // A font with no glyphs: text measures 8 x 16 per character.
    public class SpriteFont
    {
        internal SpriteFont() { }
        public Vector2 MeasureString(string text) => new Vector2(8 * text.Length, 16);
    }
}
