using ValueKind2 = System.Reflection.Emit.OperandType;
using System;
using System.IO;
using System.Windows;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework.Graphics.PackedVector;

/// <summary>
/// Covers a camera buffer larger than the render target by drawing it as a grid of target-sized
/// tiles. Every tile lands on the same target area and is added into it.
/// </summary>
public sealed class TiledRenderPass2 : PostProcessEffect
{
    private int columnCount;
    private int rowCount;
    protected EffectParameter SourceParameter;
    protected EffectParameter SecondSourceParameter;
    protected EffectParameter ThirdSourceParameter;
    /// <summary>
    /// The base target is sized from jointFilterWidth/Height, but tiles step by
    /// target.Width/Height. Both must describe the same size, or the column and row counts will not
    /// match the tile layout.
    /// </summary>
    public TiledRenderPass2(GraphicsDevice graphicsDevice, string effectName, SurfaceFormat surfaceFormat , int cameraBufferWidth, int cameraBufferHeight, int jointFilterWidth, int jointFilterHeight)
        : base(graphicsDevice, effectName, surfaceFormat , jointFilterWidth, jointFilterHeight) 
    {
        SourceParameter = effect.Parameters[StringLookup.LoadString(-1634237601)];
        SecondSourceParameter = effect.Parameters[StringLookup.LoadString(-1634237534)];
        ThirdSourceParameter = effect.Parameters[StringLookup.LoadString(-1634237527)];
        // Tile column count, rounded up so a partial column at the right edge still gets a tile.
        // For example, a 1920-wide camera buffer with a 512-wide filter gives ceil(3.75) = 4
        // columns.
        columnCount = (int)Math.Ceiling((double)cameraBufferWidth / (double)jointFilterWidth);
        // Tile row count, also rounded up. For example, 1080 rows with a 424-high filter gives
        // ceil(2.55) = 3 rows, so 4 x 3 = 12 tiles in all.
        rowCount = (int)Math.Ceiling((double)cameraBufferHeight / (double)jointFilterHeight);
        // The quad count must equal columns times rows. Every tileIndex built below falls in
        // 0..count-1 and needs its own slot.
        sampler = new QuadRenderer(graphicsDevice, target.Width, target.Height, columnCount * rowCount);
        // Always sits at the target origin. Each tile is drawn over the same corner, and the
        // additive blend in RenderTiles sums the tiles instead of placing them side by side.
        Rectangle customViewportRect = new Rectangle(0,0,0,0);
        Rectangle customCameraBufferRect;
        customCameraBufferRect = new Rectangle();
        for (int i = 0; i < columnCount; i++)
        {
            // Reset on every column because the clamp below shrinks the width for the last column
            // only.
            customCameraBufferRect.Width = target.Width;
            customCameraBufferRect.X = target.Width * i;
            // Right is X + Width, so this test needs both values set first.
            if (customCameraBufferRect.Right > cameraBufferWidth)
            {
                // Clamps the final column to what is left. With the numbers above, 1920 - 3 * 512
                // = 384 pixels wide.
                customCameraBufferRect.Width = cameraBufferWidth - customCameraBufferRect.X;
            }
            for (int j = 0; j < rowCount; j++)
            {
                // Reset on every row because the previous pass may have clamped it for the bottom
                // row.
                customCameraBufferRect.Height = target.Height;
                customCameraBufferRect.Y = target.Height * j;
                if (customCameraBufferRect.Bottom > cameraBufferHeight)
                {
                    // Clamps the bottom row. With the numbers above, 1080 - 2 * 424 = 232 pixels
                    // high.
                    customCameraBufferRect.Height = cameraBufferHeight - customCameraBufferRect.Y;
                }
                // The viewport takes the clamped source size, so an edge tile covers only part of
                // the target.
                customViewportRect.Width = customCameraBufferRect.Width;
                customViewportRect.Height = customCameraBufferRect.Height;
                // Column-major index. With 3 rows, column 2, row 1 gives 3 * 2 + 1 = 7.
                int tileIndex = (rowCount * i) + j;
                sampler.BuildQuad(cameraBufferWidth, cameraBufferHeight, customViewportRect, customCameraBufferRect, tileIndex);
            }
        }

        // Runs only after every quad is built, so the buffers hold all the tiles.
        sampler.CreateBuffers();
    }

    /// <summary>
    /// Single-source entry. The second and third sources are passed as null.
    /// </summary>
    public Texture2D Process(TextureSurface smooth)
    {
        return ProcessToTexture(smooth, null, null);
    }

    /// <summary>
    /// Two-source entry. The density source is passed as null.
    /// </summary>
    public Texture2D ProcessPair(TextureSurface smooth, TextureSurface colors)
    {
        return ProcessToTexture(smooth, colors, null);
    } 
   
    /// <summary>
    /// Draws all tiles additively into the target and leaves the target bound on the device.
    /// Callers that need a texture use ProcessToTexture, which unbinds it first.
    /// </summary>
    public RenderTarget2D RenderTiles(TextureSurface smooth, TextureSurface colors, TextureSurface density)
    {
        // Binds before clearing so the clear reaches this target and not the previous one.
        BindTarget();
        // Clears to zero because One/One blending adds onto whatever is already there. Without
        // this, the last call's totals would carry into this one.
        device.Clear(Color.TransparentBlack);
        SourceParameter.SetValue((Texture2D)smooth);
        // These parameters are looked up by name in the constructor and are null when the effect
        // does not declare them. The matching source is then not passed to the effect.
        if( SecondSourceParameter != null )
        {
            SecondSourceParameter.SetValue((Texture2D)colors);
        }
        if( ThirdSourceParameter != null )
        {
            ThirdSourceParameter.SetValue((Texture2D)density);
        }
        // SaveStateMode.None does not restore render states when the effect ends. The blend state
        // set below is turned off by hand afterwards.
        effect.Begin(SaveStateMode.None);
        effect.CurrentTechnique.Passes[0].Begin();
        // Set after the pass begins so these states are the ones in force when the tiles are
        // drawn.
        device.RenderState.AlphaBlendEnable = true;
        device.RenderState.AlphaBlendOperation = BlendFunction.Add;
        // One/One blend adds each tile's output at full weight. This is why overlapping tiles sum.
        device.RenderState.SourceBlend = Blend.One;
        device.RenderState.DestinationBlend = Blend.One;
        sampler.DrawAll();
        effect.CurrentTechnique.Passes[0].End();
        effect.End();
        // Turns blending back off so later draws on this device are not additive.
        device.RenderState.AlphaBlendEnable = false;
        return target;
    }

    /// <summary>
    /// Renders, then detaches the target before reading it. In XNA, GetTexture fails while the
    /// target is still set on the device.
    /// </summary>
    public Texture2D ProcessToTexture(TextureSurface smooth, TextureSurface colors, TextureSurface density)
    {
        RenderTiles(smooth,colors,density);
        device.SetRenderTarget(0, null);
        return target.GetTexture();
    }

    /// <summary>
    /// Totals only the first channel (X / red) of each pixel on the top level. Half, full and
    /// single floats are summed as stored. Any format not listed is read as 8-bit Color.
    /// </summary>
    public static double SumChannelValues(Texture2D texture2D)
    {
        // The element type passed to GetData must match the texture format in size. Each supported
        // format therefore gets its own reader.
        if ( texture2D.Format == SurfaceFormat.HalfVector4 )
        {
            return SumHalfVector4(texture2D);
        }
        else if ( texture2D.Format == SurfaceFormat.Vector4 )
        {
            return SumVector4(texture2D);
        }
        else if ( texture2D.Format == SurfaceFormat.Single )
        {
            return SumSingle(texture2D);
        }
        else
        {
            // Color channels come back scaled to 0..1, so this total is in those units. For
            // example, 100 pixels of full red sum to 100.0, not 25500.
            return SumColor(texture2D);
        }
    }

    protected static double SumHalfVector4(Texture2D texture2D)
    {
        // One element per pixel on the top level. A 512 x 424 texture reads 217088 values.
        HalfVector4[] data = new HalfVector4[texture2D.Width * texture2D.Height];
        texture2D.GetData<HalfVector4>(data);
        // Accumulated in double so adding many small float values loses less precision than a
        // float total would.
        double sum = 0;
        for ( int i =0; i < data.Length; i++ )
        {
            // Only X is added. The other three channels are ignored.
            sum += data[i].ToVector4().X;
        }

        return sum;
    }

    protected static double SumColor(Texture2D texture2D)
    {
        Color[] data = new Color[texture2D.Width * texture2D.Height];
        texture2D.GetData<Color>(data);
        double sum = 0;
        for ( int i = 0; i < data.Length; i++ )
        {
            sum += data[i].ToVector4().X;
        }

        return sum;
    }

    protected static double SumVector4(Texture2D texture2D)
    {
        Vector4[] data = new Vector4[texture2D.Width * texture2D.Height];
        texture2D.GetData<Vector4>(data);
        double sum = 0;
        for ( int i = 0; i < data.Length; i++ )
        {
            sum += data[i].X;
        }

        return sum;
    }

    protected static double SumSingle( Texture2D texture2D )
    {
        // Single holds one float per pixel, so the array has one entry per pixel and the whole
        // value is summed.
        float[] data = new float[texture2D.Width * texture2D.Height];
        texture2D.GetData<float>(data);
        double sum = 0;
        for ( int i = 0; i < data.Length; i++ )
        {
            sum += data[i];
        }

        return sum;
    }
}
