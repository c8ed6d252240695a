/*
 * Builds and inverts summed-area tables for textures, both on the GPU through a loaded effect and
 * on the CPU. The constructor reads ScaleBase and Baseline from the effect and allocates two
 * square ping-pong targets whose side is the power of two covering the larger input dimension. It
 * also allocates a result target of the input's size and precomputes the region drawn in each
 * pass. Blur copies the input into a ping-pong target and runs PassCount passes of technique 0
 * over regions shifted along x, then as many passes of technique 1 over regions shifted along y. A
 * final technique 2 pass crops the image into the result target. BuildSummedArea and
 * RestoreFromSummedArea are CPU inverses of each other, and both are offset by Baseline.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class SummedAreaFilter : IDisposable
{
    protected Vector4 Baseline;

    protected int Levels;

    protected int ScaleBase;

    protected int PassCount;

    protected Effect BlurEffect;
    protected GraphicsDevice Device;

    protected Rectangle[] UpRegions;
    protected Rectangle[] DownRegions;

    protected EffectParameter InputParameter;
    protected EffectParameter OffsetParameter;

    protected RenderTarget2D[] PingPongTargets;
    protected RenderTarget2D ResultTarget;

    protected SpriteBatch Sprites;

    protected Rectangle Bounds;

    public SummedAreaFilter(GraphicsDevice device, SurfaceFormat format, int width, int height)
    {
        // Levels is the number of doublings needed to cover the larger side: 640 x 480 gives
        // ceil(log2 640) = 10, so the ping-pong targets are 1024 x 1024.
        Levels = ComputeLevels(width, height);
        Device = device;

        string effectName = StringLookup.LoadString(-1634236363);
        BlurEffect = PostProcessEffect.LoadEffect(device, effectName);
        ScaleBase = BlurEffect.Parameters[StringLookup.LoadString(-1634236401)].GetValueInt32();
        Baseline = BlurEffect.Parameters[StringLookup.LoadString(-1634236392)].GetValueVector4();

        int level = (int)Math.Pow(2, Levels);

        PassCount = Levels;

        InputParameter = BlurEffect.Parameters[StringLookup.LoadString(-1634237601)];
        OffsetParameter = BlurEffect.Parameters[StringLookup.LoadString(-1634236298)];

        Vector2 fullSize = new Vector2(level, level);

        // The texel size refers to the power-of-two targets, 1/1024 per axis in that example, not
        // to the input size.
        Vector2 texelSize = new Vector2(1.0f / fullSize.X, 1.0f / fullSize.Y);

        BlurEffect.Parameters[StringLookup.LoadString(-1634237809)].SetValue(texelSize);

        PingPongTargets = new RenderTarget2D[2];
        for (int i = 0; i < PingPongTargets.Length; i++)
        {
            // Two targets let each pass read one texture while rendering into the other.
            PingPongTargets[i] = new RenderTarget2D(device, level, level, 1, format,
                            MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);
        }

        Bounds = new Rectangle(0, 0, width, height);
        // The result target keeps the input's exact size, so the last pass trims the power-of-two
        // padding back to Bounds.
        ResultTarget = new RenderTarget2D(device, Bounds.Width, Bounds.Height, 1, format,
                            MultiSampleType.None, 0, RenderTargetUsage.PreserveContents);

        UpRegions = new Rectangle[PassCount];
        for (int i = 0; i < UpRegions.Length; i++)
        {
            // Pass 0 covers the full width, and each later pass i skips the leftmost
            // ScaleBase^(i-1) columns; with a ScaleBase of 2, passes start at x = 0, 1, 2, 4, 8.
            // Widths come from the result target, not the ping-pong size.
            int offset = 0;
            if (i > 0)
                offset = (int)Math.Pow(ScaleBase, i - 1);

            UpRegions[i] = new Rectangle(offset, 0, ResultTarget.Width - offset, ResultTarget.Height);
        }

        DownRegions = new Rectangle[PassCount];
        for (int i = 0; i < DownRegions.Length; i++)
        {
            // Uses the same offsets as UpRegions, but skips rows from the top.
            int offset = 0;
            if (i > 0)
                offset = (int)Math.Pow(ScaleBase, i - 1);

            DownRegions[i] = new Rectangle(0, offset, ResultTarget.Width, ResultTarget.Height - offset);
        }

        Sprites = new SpriteBatch(device);
    }

    protected int ComputeLevels(int width, int height)
    {
        int max = Math.Max(width, height);
        return (int)Math.Ceiling(Math.Log(max, 2));
    }

    public Texture2D Blur(Texture2D input)
    {
        return RunBlurPipeline(input);
    }

    protected Texture2D RunBlurPipeline(Texture2D input)
    {
        SaveStateMode mode = SaveStateMode.None;
        int targetIndex = 0;

        // Depth testing is off, so every sprite draw writes its pixels.
        Device.DepthStencilBuffer = null;
        Device.RenderState.DepthBufferEnable = false;

        Device.SetRenderTarget(0, PingPongTargets[targetIndex]);

        Viewport viewport = Device.Viewport;
        viewport.X = 0;
        viewport.Y = 0;
        viewport.Width = PingPongTargets[targetIndex].Width;
        viewport.Height = PingPongTargets[targetIndex].Height;
        Device.Viewport = viewport;

        Sprites.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, mode);
        Sprites.Draw(input, Vector2.Zero, Color.White);
        Sprites.End();

        Device.SetRenderTarget(0, null);

        Texture2D current = PingPongTargets[targetIndex].GetTexture();
        // targetIndex is incremented after each pass and wrapped by % 2 at the start of the next,
        // so passes alternate between targets 1 and 0, and current always holds the texture just
        // written.
        targetIndex++;

        BlurEffect.CurrentTechnique = BlurEffect.Techniques[0];

        for (int i = 0; i < PassCount; i++)
        {
            targetIndex %= 2;

            InputParameter.SetValue(current);
            // The effect's offset for pass i is ScaleBase^i, which is 1, 2, 4 and so on with a
            // base of 2.
            int offset = (int)Math.Pow(ScaleBase, i);
            OffsetParameter.SetValue(offset);

            Device.SetRenderTarget(0, PingPongTargets[targetIndex]);
            Sprites.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, mode);

            BlurEffect.Begin();
            BlurEffect.CurrentTechnique.Passes[0].Begin();

            Rectangle region = UpRegions[i];
            // Source and destination rectangles are identical, so the region is redrawn at the
            // same position within the target.
            Sprites.Draw(current, region, region, Color.White);

            BlurEffect.CurrentTechnique.Passes[0].End();
            BlurEffect.End();

            Sprites.End();

            Device.SetRenderTarget(0, null);

            current = PingPongTargets[targetIndex].GetTexture();
            targetIndex++;
        }

        // The second technique repeats the same offsets over DownRegions, starting from the
        // texture produced by the last pass above.
        BlurEffect.CurrentTechnique = BlurEffect.Techniques[1];

        for (int i = 0; i < PassCount; i++)
        {
            targetIndex %= 2;

            InputParameter.SetValue(current);
            int offset = (int)Math.Pow(ScaleBase, i);
            OffsetParameter.SetValue(offset);

            Device.SetRenderTarget(0, PingPongTargets[targetIndex]);
            Rectangle region = DownRegions[i];

            Sprites.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, mode);

            BlurEffect.Begin();
            BlurEffect.CurrentTechnique.Passes[0].Begin();

            Sprites.Draw(current, region, region, Color.White);

            BlurEffect.CurrentTechnique.Passes[0].End();
            BlurEffect.End();

            Sprites.End();

            Device.SetRenderTarget(0, null);

            current = PingPongTargets[targetIndex].GetTexture();
            targetIndex++;
        }

        Device.SetRenderTarget(0, ResultTarget);
        BlurEffect.CurrentTechnique = BlurEffect.Techniques[2];
        Sprites.Begin(SpriteBlendMode.None, SpriteSortMode.Deferred, mode);

        BlurEffect.Begin();
        BlurEffect.CurrentTechnique.Passes[0].Begin();

        // Draws only the Bounds part of the last pass at the origin, dropping the padding.
        Sprites.Draw(current, Vector2.Zero, Bounds, Color.White);

        BlurEffect.CurrentTechnique.Passes[0].End();
        BlurEffect.End();

        Sprites.End();

        Device.SetRenderTarget(0, null);
        current = ResultTarget.GetTexture();

        return current;
    }

    public Texture2D BuildSummedArea(Texture2D input)
    {
        Color[] source = new Color[input.Width * input.Height];
        input.GetData<Color>(source);

        Vector4[] context = new Vector4[input.Width * input.Height];
        int i, j;
        Vector4 sampleVector, resultVector;

        for (i = 0; i < input.Height; i++)
            for (j = 0; j < input.Width; j++)
            {
                // Each sample is shifted by Baseline, then the sums to the left and above are
                // added and the upper-left overlap is subtracted. For shifted values a b / c d,
                // the last cell gets d + (a + b) + (a + c) - a = a + b + c + d.
                sampleVector = source[i * input.Width + j].ToVector4();
                resultVector = sampleVector - Baseline;
                if (j > 0)
                    resultVector += context[i * input.Width + (j - 1)];

                if (i > 0)
                    resultVector += context[(i - 1) * input.Width + j];

                if (j > 0 && i > 0)
                    resultVector -= context[(i - 1) * input.Width + (j - 1)];

                context[i * input.Width + j] = resultVector;
            }

        // The table is stored as Vector4, so sums can go beyond Color's 0 to 1 range; this object
        // does not keep the returned texture.
        Texture2D result = new Texture2D(Device, input.Width, input.Height, 0,
                        TextureUsage.None, SurfaceFormat.Vector4);
        result.SetData<Vector4>(context);
        return result;
    }

    public Texture2D RestoreFromSummedArea(Texture2D input)
    {
        return DifferenceByFormat(input);
    }

    private Texture2D DifferenceByFormat(Texture2D input)
    {
        // Single inputs take the one-channel path; any other format is read as Vector4, so it must
        // really be a Vector4 texture.
        if (input.Format == SurfaceFormat.Single)
            return DifferenceSingle(input);

        return DifferenceVector4(input);
    }

    private Texture2D DifferenceVector4(Texture2D input)
    {
        Vector4[] source = new Vector4[input.Width * input.Height];
        input.GetData<Vector4>(source);

        Vector4[] context = new Vector4[input.Width * input.Height];
        int i, j;
        Vector4 tempVector;

        for (i = 0; i < input.Height; i++)
            for (j = 0; j < input.Width; j++)
            {
                // Recovers each cell by taking the table value, subtracting its left and upper
                // neighbours and adding back the upper-left one, which undoes BuildSummedArea.
                tempVector = source[i * input.Width + j];
                if (j > 0)
                    tempVector -= source[i * input.Width + (j - 1)];

                if (i > 0)
                    tempVector -= source[(i - 1) * input.Width + j];

                if (j > 0 && i > 0)
                    tempVector += source[(i - 1) * input.Width + (j - 1)];

                // W is set to 1 before Baseline is added, so the output W is 1 + Baseline.W
                // whatever the table held.
                tempVector.W = 1;
                context[i * input.Width + j] = tempVector + Baseline;
            }

        Texture2D result = new Texture2D(Device, input.Width, input.Height, 0,
                        TextureUsage.None, SurfaceFormat.Vector4);
        result.SetData<Vector4>(context);
        return result;
    }

    private Texture2D DifferenceSingle(Texture2D input)
    {
        float[] source = new float[input.Width * input.Height];
        input.GetData<float>(source);

        float[] context = new float[input.Width * input.Height];
        int i, j;
        float tempValue;

        for (i = 0; i < input.Height; i++)
            for (j = 0; j < input.Width; j++)
            {
                tempValue = source[i * input.Width + j];
                if (j > 0)
                    tempValue -= source[i * input.Width + (j - 1)];

                if (i > 0)
                    tempValue -= source[(i - 1) * input.Width + j];

                if (j > 0 && i > 0)
                    tempValue += source[(i - 1) * input.Width + (j - 1)];

                // For one-channel data, only Baseline.X is added back.
                context[i * input.Width + j] = tempValue + Baseline.X;
            }

        Texture2D result = new Texture2D(Device, input.Width, input.Height, 0,
                        TextureUsage.None, SurfaceFormat.Single);
        result.SetData<float>(context);
        return result;
    }

    public void Dispose()
    {
        // Releases the render targets and the effect created in the constructor.
        foreach (RenderTarget2D target in PingPongTargets)
            target.Dispose();

        ResultTarget.Dispose();
        BlurEffect.Dispose();
    }
}
