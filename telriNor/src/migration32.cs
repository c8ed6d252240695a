using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using telriNor.CharacterAnimation;
using telriNor.XnaIntegration;
using Colors = Microsoft.Xna.Framework.Graphics.Color;

public sealed class FootIkPoseModifier : LimbConstraintBase
{
    public override int GetSampleCount()
    {
        return 256;
    }

    public override int MaxIterations()
    {
        return 150;
    }

    protected override void Initialize(CharacterModel model)
    {
        model.CostFunction.SelectActive();
        model.CostFunction.SetFlagOne(true);
        model.CostFunction.SetFlagFour(true);
        model.CostFunction.SetFlagFive(false);
        Source = new PoseTracker(model.Character3D, 0.001, 0.001, 0.001);
        Source.AddBone(model.Character3D.Root, 0.1f, 0.1f, 0.1f);
        Source.AddBone(model.Character3D.Chest, 0.1f, 0.1f, 0.1f);
        // Feet get weight only on the first axis, and only when foot tracking is on. Otherwise
        // just the root and chest are tracked.
        if (model.FootTrackingEnabled)
        {
            Source.AddBone(model.Character3D.LFoot, strength, 0f, 0f);
            Source.AddBone(model.Character3D.RFoot, strength, 0f, 0f);
        }
        // Limbs have to be listed before InitializeLimbs runs.
        limbs.Add(Source.GetCharacter().LeftArm);
        limbs.Add(Source.GetCharacter().LeftLeg);
        limbs.Add(Source.GetCharacter().RightArm);
        limbs.Add(Source.GetCharacter().RightLeg);
        InitializeLimbs();
        armRadius = 0.001f;
        // Converts 0.3 degrees to about 0.00524 radians.
        twistLimit = MathHelper.ToRadians(0.3f);
    }

    public override void OnPoseApplied(Pose3D pose)
    {
        // Toes are aligned before the hands are reset on the same pose.
        AlignToes(pose);
        ResetHands(pose);
    }
}

public sealed class PoseTileRenderer : EnergyFunctionBase
{
    CharacterModel model;
    int tileWidth;
    int tileHeight;

    int columns = 8;
    int rows = 8;
    int tileCount;

    RenderTarget2D renderTarget;
    DepthStencilBuffer depthBuffer;
    TiledRenderTarget tiledTarget;
    string effectName = StringLookup.LoadString(-1634222658);
    Matrix tileScale;
    public int cameraIndex;
    Texture2D[] renderTextures;
    RenderTarget2D[] renderTargets;
    Texture2D[] backTextures;
    RenderTarget2D[] backTargets;
    EffectPass2 effectPass;
    TextureBlendEffect blendEffect;
    public PoseTileRenderer(CharacterModel model, int tileWidth, int tileHeight)
    {
        this.model = model;
        this.tileWidth = tileWidth;
        this.tileHeight = tileHeight;
        tileCount = columns * rows;
        renderTarget = new RenderTarget2D(model.GraphicsDevice, tileWidth * columns, tileHeight * rows, 1, SurfaceFormat.Color, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        // Sized to match renderTarget so depth testing covers every tile of the grid.
        depthBuffer = new DepthStencilBuffer(model.GraphicsDevice, renderTarget.Width, renderTarget.Height, DepthFormat.Depth16);
        tiledTarget = new TiledRenderTarget(model.GraphicsDevice, effectName, SurfaceFormat.Single, tileWidth, tileHeight, columns, rows);
        tileScale = Matrix.CreateScale(1f / columns, 1f / rows, 1f);
        effectPass = new EffectPass2(model.GraphicsDevice, StringLookup.LoadString(-1634234877), SurfaceFormat.Single, 1, 1024);
        blendEffect = new TextureBlendEffect(model.GraphicsDevice, effectName, SurfaceFormat.Color, tileWidth, tileHeight);
    }

    public override Texture2D[] GetRenderTargets()
    {
        return renderTextures;
    }

    public override void SetRenderTargets(Texture2D[] textures)
    {
        renderTextures = textures;
        // Setting the source textures immediately re-tiles them onto GPU targets, so later frames
        // use the tiled copies.
        renderTargets = TileTextures(renderTextures, renderTargets);
    }

    public override Texture2D[] GetBackTargets()
    {
        return backTextures;
    }

    public override void SetBackTargets(Texture2D[] textures)
    {
        backTextures = textures;
        backTargets = TileTextures(backTextures, backTargets);
    }

    public override void ComputeCollisions(AnimationFrame[] frames, double[] energies)
    {
        // Ceiling division, so a partial last batch still gets rendered. For example, 130 frames
        // with 64 tiles gives 2 full batches plus 1 batch of 2 frames. An empty frames array gives
        // no batches.
        int batchCount = frames.Length / tileCount;
        if (frames.Length % tileCount > 0)
        {
            batchCount++;
        }

        int batch = 0;
        int start, count;
        while (batch < batchCount)
        {
            start = tileCount * batch;
            count = Math.Min(tileCount, frames.Length - start);
            RenderBatch(frames, start, count);
            batch++;
        }

        float[] sums = new float[energies.Length];
        // The render target is unbound before GetData, because XNA cannot read a texture that is
        // still set as the current target.
        model.GraphicsDevice.SetRenderTarget(0, null);
        // Reads a one-pixel-wide column with one row per energy entry. This matches RenderBatch
        // writing each batch's result at row offset start.
        Rectangle region = new Rectangle(0, 0, 1, sums.Length);
        effectPass.GetTarget().GetTexture().GetData<float>(0, region, sums, 0, sums.Length);
        for (int i = 0; i < energies.Length; i++)
        {
            int j;
            for (j = 0; j < 1; j++)
            {
                // Adds to whatever energies[i] already holds, because the array is not cleared
                // here. The caller has to zero it first if it wants a fresh result.
                energies[i] += sums[i + j];
            }

            // The integer product is divided before the float conversion. For example, 64x48 tiles
            // give a 512x384 target, and 196608 / 64 = 3072 pixels per tile, so the energy becomes
            // a per-pixel average.
            float pixelsPerTile = renderTarget.Width * renderTarget.Height / (rows * columns);
            energies[i] /= pixelsPerTile;
        }

        EnergyFunctionBase.Discard(energies);
    }

    void RenderBatch(AnimationFrame[] frames, int start, int count)
    {
        model.GraphicsDevice.SetRenderTarget(0, renderTarget);
        model.GraphicsDevice.RenderState.DepthBufferEnable = true;
        // The device's depth buffer is swapped for one sized to renderTarget. It is put back after
        // the tiles are drawn, so later drawing uses the previous buffer.
        DepthStencilBuffer previousDepth = model.GraphicsDevice.DepthStencilBuffer;
        model.GraphicsDevice.DepthStencilBuffer = depthBuffer;
        model.GraphicsDevice.RenderState.AlphaBlendEnable = false;
        model.GraphicsDevice.Clear(Colors.TransparentBlack);
        // The viewport is read after renderTarget is bound, so it spans the whole tile grid.
        // Dividing it by columns and rows gives one tile.
        Viewport viewport = model.GraphicsDevice.Viewport;
        viewport.Width /= columns;
        viewport.Height /= rows;
        int row, column, index;
        for (row = 0; row < rows; row++)
        {
            for (column = 0; column < columns; column++)
            {
                index = start + row * columns + column;
                viewport.X = column * viewport.Width;
                viewport.Y = row * viewport.Height;
                model.GraphicsDevice.Viewport = viewport;
                // Tiles past the last frame of a short batch are skipped and stay cleared to
                // transparent black. The count passed to tiledTarget.Render tells it how many
                // tiles hold poses.
                if (index < start + count)
                {
                    RenderFrame(frames[index]);
                }
            }
        }

        model.GraphicsDevice.DepthStencilBuffer = previousDepth;
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        Texture2D target = null;
        Texture2D back = null;
        if (GetRenderTargets() != null)
        {
            target = renderTargets[cameraIndex].GetTexture();
        }

        if (GetBackTargets() != null)
        {
            back = backTargets[cameraIndex].GetTexture();
        }

        RenderTarget2D result = tiledTarget.Render(target, renderTarget, back, count);
        model.GraphicsDevice.SetRenderTarget(0, null);
        Rectangle source = new Rectangle(0, 0, result.Width, result.Height);
        Rectangle destination = source;
        // Shifting the destination down by start stacks each batch's results below the previous
        // batch. Row i of the pass target then belongs to frame i.
        destination.Y = start;
        effectPass.ProcessTextureRegion(result.GetTexture(), destination, source);
    }

    void RenderFrame(AnimationFrame frame)
    {
        // A null field in frame falls back to the model's current pose, skin and cameras.
        Pose3D pose = model.Character3D.CurrentPose;
        if (frame.appearance != null)
        {
            model.Character3DVisualizer.Skin.SetAppearance(frame.appearance);
        }

        if (frame.pose != null)
        {
            pose = frame.pose;
        }

        if (frame.cameras != null)
        {
            // This assignment stays on the model, so every later frame without its own cameras
            // uses these.
            model.Cameras = frame.cameras;
        }

        Matrix view = model.Cameras[cameraIndex].View;
        Matrix projection = model.Cameras[cameraIndex].Projection;
        model.Character3DVisualizer.Skin.UpdateTransforms(view, projection, pose);
    }

    RenderTarget2D[] TileTextures(Texture2D[] textures, RenderTarget2D[] targets)
    {
        if (textures == null)
        {
            return null;
        }

        int i;
        // Targets are reallocated only when the count changes, so repeated calls with same-length
        // arrays reuse the existing targets.
        if (targets == null || targets.Length != textures.Length)
        {
            targets = new RenderTarget2D[textures.Length];
            for (i = 0; i < targets.Length; i++)
                targets[i] = new RenderTarget2D(model.GraphicsDevice, renderTarget.Width, renderTarget.Height, 1, SurfaceFormat.Color, MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        }

        // Depth is off while the sprites are drawn, with no depth buffer bound. Afterwards depth
        // testing and writing are always switched back on and the previous buffer is restored.
        model.GraphicsDevice.RenderState.DepthBufferEnable = false;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = false;
        DepthStencilBuffer previousDepth = model.GraphicsDevice.DepthStencilBuffer;
        model.GraphicsDevice.DepthStencilBuffer = null;
        for (int t = 0; t < targets.Length; t++)
        {
            Rectangle tile = new Rectangle(0, 0, renderTarget.Width / rows, renderTarget.Height / columns);
            model.GraphicsDevice.SetRenderTarget(0, targets[t]);
            // Any area the tiles do not cover keeps this clear colour.
            model.GraphicsDevice.Clear(ClearOptions.Target, Colors.Orange, 1f, 0);
            model.SpriteBatch.Begin(SpriteBlendMode.None);
            for (int row = 0; row < rows; row++)
            {
                tile.Y = row * tile.Height;
                for (int column = 0; column < columns; column++)
                {
                    tile.X = column * tile.Width;
                    model.SpriteBatch.Draw(textures[t], tile, Colors.White);
                }
            }

            model.SpriteBatch.End();
        }

        model.GraphicsDevice.SetRenderTarget(0, null);
        model.GraphicsDevice.RenderState.DepthBufferEnable = true;
        model.GraphicsDevice.RenderState.DepthBufferWriteEnable = true;
        model.GraphicsDevice.DepthStencilBuffer = previousDepth;
        return targets;
    }

    public override Texture2D GetOutputTexture()
    {
        AnimationFrame[] frames = new AnimationFrame[1];
        frames[0] = new AnimationFrame();
        RenderBatch(frames, 0, 1);
        model.GraphicsDevice.SetRenderTarget(0, null);
        Rectangle destination = new Rectangle(0, 0, blendEffect.GetWidth(), blendEffect.GetHeight());
        Rectangle source = destination;
        Texture2D target = null;
        if (GetRenderTargets() != null)
        {
            target = renderTargets[cameraIndex].GetTexture();
        }

        Texture2D back = null;
        if (GetBackTargets() != null)
        {
            back = backTargets[cameraIndex].GetTexture();
        }

        Texture2D rendered = renderTarget.GetTexture();
        // Without a recorded image, the rendered pose takes the target slot and nothing is passed
        // as the rendered input.
        if (target == null)
        {
            target = rendered;
            rendered = null;
        }

        Texture2D output = blendEffect.BlendRegion(target, rendered, back, source, destination);
        model.GraphicsDevice.SetRenderTarget(0, null);
        return output;
    }
}

public sealed class AviNative
{
    public static int ReadBufferSize = 1024;
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static void AVIFileInit();

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIFileOpen(ref int p0, string p1, int p2, int p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIFileGetStream(int p0, out IntPtr p1, int p2, int p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamStart(int p0);
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamLength(int p0);
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamInfo(IntPtr p0, ref StreamInfo p1, int p2);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamGetFrameOpen(IntPtr p0, ref VideoFormat2 p1);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamGetFrame(int p0, int p1);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIFileCreateStream(int p0, out IntPtr p1, ref StreamInfo p2);
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int CreateEditableStream(ref IntPtr p0, IntPtr p1);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int EditStreamCut(IntPtr p0, ref int p1, ref int p2, ref IntPtr p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int EditStreamCopy(IntPtr p0, ref int p1, ref int p2, ref IntPtr p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int EditStreamPaste(IntPtr p0, ref int p1, ref int p2, IntPtr p3, int p4, int p5);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int EditStreamSetInfo(IntPtr p0, ref StreamInfo p1, int p2);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIMakeFileFromStreams(ref IntPtr p0, int p1, ref IntPtr p2);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamSetFormat(IntPtr p0, int p1, ref VideoFormat2 p2, int p3);
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamSetFormat(IntPtr p0, int p1, ref AudioFormat p2, int p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamReadFormat(IntPtr p0, int p1, ref VideoFormat2 p2, ref int p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamReadFormat(IntPtr p0, int p1, int p2, ref int p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamReadFormat(IntPtr p0, int p1, ref AudioFormat p2, ref int p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamWrite(IntPtr p0, int p1, int p2, IntPtr p3, int p4, int p5, int p6, int p7);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamGetFrameClose(int p0);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamRelease(IntPtr p0);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIFileRelease(int p0);
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static void AVIFileExit();
    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIMakeCompressedStream(out IntPtr p0, IntPtr p1, ref CompressionOptions p2, int p3);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static bool AVISaveOptions(IntPtr p0, uint p1, int p2, ref IntPtr p3, ref PackedCompressionOptions p4);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static long AVISaveOptionsFree(int p0, ref PackedCompressionOptions p1);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIFileInfo(int p0, ref FileInfo p1, int p2);
    [System.Runtime.InteropServices.DllImport("winmm.dll")]
    public extern static int mmioStringToFOURCCA(string p0, int p1);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVIStreamRead(IntPtr p0, int p1, int p2, IntPtr p3, int p4, int p5, int p6);

    [System.Runtime.InteropServices.DllImport("avifil32.dll")]
    public extern static int AVISaveV(string p0, short p1, short p2, short p3, ref IntPtr p4, ref PackedCompressionOptions p5);

    public static readonly int VideoStreamKind = MakeFourCc('v', 'i', 'd', 's');
    public static readonly int AudioStreamKind = MakeFourCc('a', 'u', 'd', 's');
    public static readonly int MidiStreamKind = MakeFourCc('m', 'i', 'd', 's');
    public static readonly int TextStreamKind = MakeFourCc('t', 'x', 't', 's');
    /// <summary>
    /// Packs four characters little-endian, with the first character in the lowest byte. For
    /// example, 'v','i','d','s' becomes 0x73646976. The byte cast keeps only the low 8 bits of each
    /// char.
    /// </summary>
    public static int MakeFourCc(char first, char second, char third, char fourth)
    {
        return (byte)first | (byte)second << 8 | (byte)third << 16 | (byte)fourth << 24;
    }

    /// <summary>
    /// Sequential layout with Pack = 1 fixes the field order and offsets seen by native code.
    /// Fields must not be reordered or added.
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public sealed class PackedCompressionOptions
    {
        public uint FccType;
        public uint FccHandler;
        public uint KeyFrameEvery;
        public uint Quality;
        public uint BytesPerSecond;
        public uint Flags;
        public IntPtr Format;
        public uint FormatSize;
        public IntPtr Parameters;
        public uint ParametersSize;
        public uint InterleaveEvery;
        /// <summary>
        /// Copies field by field into the struct form, so both types must keep the same fields.
        /// </summary>
        public CompressionOptions ToCompressionOptions()
        {
            CompressionOptions options;
            options = default(CompressionOptions);
            options.FccType = FccType;
            options.FccHandler = FccHandler;
            options.KeyFrameEvery = KeyFrameEvery;
            options.Quality = Quality;
            options.BytesPerSecond = BytesPerSecond;
            options.Flags = Flags;
            options.Format = Format;
            options.FormatSize = FormatSize;
            options.Parameters = Parameters;
            options.ParametersSize = ParametersSize;
            options.InterleaveEvery = InterleaveEvery;
            return options;
        }
    }

    /// <summary>
    /// Inverse of MakeFourCc. Byte 0 becomes the first character.
    /// </summary>
    public static string FourCcToText(uint code)
    {
        char[] chars = new char[4];
        chars[0] = (char)(byte)code;
        chars[1] = (char)(byte)(code >> 8);
        chars[2] = (char)(byte)(code >> 16);
        chars[3] = (char)(byte)(code >> 24);
        string text = new string(chars);
        return text;
    }

    public struct AudioFormat
    {
        public short FormatTag;
        public short Channels;
        public int SamplesPerSecond;
        public int BytesPerSecond;
        public short BlockAlign;
        public short BitsPerSample;
        public short ExtraSize;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct VideoFormat2
    {
        public int Size;
        public int Width;
        public int Height;
        public short Planes;
        public short BitCount;
        public int Compression;
        public int SizeImage;
        public int XPelsPerMeter;
        public int YPelsPerMeter;
        public int ColorsUsed;
        public int ColorsImportant;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct FrameRect
    {
        public uint Left;
        public uint Top;
        public uint Right;
        public uint Bottom;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct FormatHeader
    {
        public short Kind;
        public int Length;
        public short Extra;
        public short Reserved;
        public int Count;
    }

    /// <summary>
    /// Field order and sizes must match the native stream header exactly. Name marshals as 64
    /// UTF-16 units (128 bytes).
    /// </summary>
    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct StreamInfo
    {
        public int Type;
        public int Handler;
        public int Flags;
        public int Capabilities;
        public short Priority;
        public short Language;
        public int InitialFrames;
        public int Scale;
        public int Rate;
        public int Start;
        public int Length;
        public int SuggestedBufferSize;
        public int Quality;
        public int SampleSize;
        public FrameRect Frame;
        public int EditCount;
        public int FormatChangeCount;
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        public ushort[] Name;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct CompressionOptions
    {
        public uint FccType;
        public uint FccHandler;
        public uint KeyFrameEvery;
        public uint Quality;
        public uint BytesPerSecond;
        public uint Flags;
        public IntPtr Format;
        public uint FormatSize;
        public IntPtr Parameters;
        public uint ParametersSize;
        public uint InterleaveEvery;
    }

    [System.Runtime.InteropServices.StructLayout(System.Runtime.InteropServices.LayoutKind.Sequential, Pack = 1)]
    public struct FileInfo
    {
        public int MaxBytesPerSecond;
        public int PaddingGranularity;
        public int Flags;
        public int Capabilities;
        public int StreamCount;
        public int SuggestedBufferSize;
        public int Width;
        public int Height;
        public int Scale;
        public int Rate;
        public int Length;
        /// <summary>
        /// Marshalled as a fixed array of 64 elements, so the managed array must have exactly that
        /// length when passed in.
        /// </summary>
        [System.Runtime.InteropServices.MarshalAs(System.Runtime.InteropServices.UnmanagedType.ByValArray, SizeConst = 64)]
        public char[] FileType;
    }
}

public sealed class CalibrationFrame
{
    public Vector2[] Points;
    public Vector3 Position;
    public bool IsActive;
    public bool IsLocked;
    public bool[] Mask;

    /// <summary>
    /// Not serialized, so a loaded frame starts with false and null caches.
    /// </summary>
    [NonSerialized]
    public bool Dirty;

    [NonSerialized]
    internal PlanarRegionDetector.PlanarRegion[][] ChildCache;

    [NonSerialized]
    internal bool[][] VisibilityCache;

    /// <summary>
    /// Points and Mask are copied into new arrays. The non-serialized caches, however, are still
    /// shared with the original through MemberwiseClone.
    /// </summary>
    public CalibrationFrame Clone()
    {
        CalibrationFrame copy = (CalibrationFrame)MemberwiseClone();
        if (Points != null)
        {
            copy.Points = new Vector2[Points.Length];
            Array.Copy(Points, copy.Points, Points.Length);
        }

        if (Mask != null)
        {
            copy.Mask = new bool[Mask.Length];
            Array.Copy(Mask, copy.Mask, Mask.Length);
        }

        return copy;
    }

    public bool IsFlagSet(int index)
    {
        // A missing mask reads as all flags clear. With a mask present, an index outside it
        // throws.
        if (Mask == null)
        {
            return false;
        }

        return Mask[index];
    }
}

public sealed class Matrix2 : EffectParameterWrapper
{
    public Matrix GetMatrix()
    {
        return param.GetValueMatrix();
    }

    public void SetMatrix(Matrix value)
    {
        param.SetValue(value);
    }
}
