/*
 * Draws up to three input textures into a render target through quads built once in the
 * constructor, then sends the result through a second tiled pass. The base class gets a width of
 * min(aTileWidth, 512) and aColumns*aRows as its last size argument. Each tile's quads use source
 * row Y equal to the tile's row-major index, and each one-pixel-high destination strip in the
 * tile's area is split into segments no wider than the target width. Render adds the quads of the
 * first aCount tiles together with additive blending and returns what tilePass.RenderTiles
 * produces from the target.
 */
using System;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class TiledRenderTarget : PostProcessEffect
{
    private int targetWidth;
    private int columns;
    private int rows;
    private int tileWidth;
    private int tileHeight;
    private EffectParameter sourceParameter;
    private EffectParameter secondParameter;
    private EffectParameter thirdParameter;
    private int tileCount;
    private int segmentsX;
    private int segmentsY;
    private TiledRenderPass2 tilePass;
    private double[] tileValues;

    public TiledRenderTarget(GraphicsDevice aDevice, string aEffectName, SurfaceFormat aFormat, int aTileWidth, int aTileHeight, int aColumns, int aRows)
        : base(aDevice, aEffectName, aFormat, Math.Min(aTileWidth, 512), aColumns * aRows)
    {
        targetWidth = target.Width;
        columns = aColumns;
        rows = aRows;
        tileWidth = aTileWidth;
        tileHeight = aTileHeight;
        tileCount = aColumns * aRows;
        tileValues = new double[tileCount];

        sourceParameter = effect.Parameters[StringLookup.LoadString(-1634237601)];
        secondParameter = effect.Parameters[StringLookup.LoadString(-1634237534)];
        thirdParameter = effect.Parameters[StringLookup.LoadString(-1634237527)];

        // Horizontal segments needed to cover one tile: if target.Width is 512 and aTileWidth is
        // 1200, this gives ceil(1200/512) = 3 segments, and the last one is clipped to 1200 − 1024
        // = 176 pixels.
        segmentsX = (int)Math.Ceiling((double)aTileWidth / (double)targetWidth);
        // Dividing by 1.0 leaves aTileHeight unchanged, so there is one segment per pixel row and
        // a tile gets segmentsX*aTileHeight quads.
        segmentsY = (int)Math.Ceiling(aTileHeight / 1.0);

        // The quad capacity is the segments per tile times the number of tiles, which is exactly
        // how many quads the loops below build.
        sampler = new QuadRenderer(aDevice, target.Width, target.Height, segmentsX * segmentsY * aColumns * aRows);

        Rectangle source = new Rectangle(0, 0, 0, 0);
        Rectangle destination = new Rectangle(0, 0, 0, 0);
        int quad = 0;
        Rectangle tile = new Rectangle(0, 0, aTileWidth, aTileHeight);

        for (int row = 0; row < aRows; row++)
        {
            for (int column = 0; column < aColumns; column++)
            {
                // tile is the full area of this tile in a space aTileWidth*aColumns wide and
                // aTileHeight*aRows tall, and it is used to clip the segments.
                tile.X = column * aTileWidth;
                tile.Y = row * aTileHeight;

                int index = row * aColumns + column;
                // Every quad of a tile reads source row Y equal to the tile's row-major index, and
                // source X stays 0.
                source.Y = index;

                for (int sx = 0; sx < segmentsX; sx++)
                {
                    destination.X = aTileWidth * column + targetWidth * sx;
                    destination.Width = targetWidth;

                    // Only the last horizontal segment can reach past the tile's right edge; it is
                    // shortened to end there.
                    if (destination.Right > tile.Right)
                        destination.Width = tile.Right - destination.X;

                    for (int sy = 0; sy < segmentsY; sy++)
                    {
                        destination.Y = aTileHeight * row + sy;
                        destination.Height = 1;

                        if (destination.Bottom > tile.Bottom)
                            destination.Height = tile.Bottom - destination.Y;

                        // The source rectangle takes the destination's size after clipping, so the
                        // two stay the same size.
                        source.Width = destination.Width;
                        source.Height = destination.Height;

                        // The quad slot index grows in row-major tile order, so the quads of one
                        // tile are contiguous and come before those of the next tile.
                        sampler.BuildQuad(aTileWidth * aColumns, aTileHeight * aRows, source, destination, quad);
                        quad++;
                    }
                }
            }
        }

        sampler.CreateBuffers();

        tilePass = new TiledRenderPass2(aDevice, StringLookup.LoadString(-1634234877), aFormat, target.Width, target.Height, 1, target.Height);
    }

    public RenderTarget2D Render(TextureSurface aFirst, TextureSurface aSecond, TextureSurface aThird, int aCount)
    {
        device.SetRenderTarget(0, target);
        device.Clear(Color.TransparentBlack);

        sourceParameter.SetValue((Texture2D)aFirst);

        // The second and third parameters are optional: XNA returns null for a parameter name the
        // effect does not have, and the texture is then not bound.
        if (secondParameter != null)
            secondParameter.SetValue((Texture2D)aSecond);

        if (thirdParameter != null)
            thirdParameter.SetValue((Texture2D)aThird);

        effect.Begin(SaveStateMode.None);
        effect.CurrentTechnique.Passes[0].Begin();

        device.RenderState.AlphaBlendEnable = true;
        device.RenderState.AlphaBlendOperation = BlendFunction.Add;
        // One/One blending adds every quad's output to what is already in the target instead of
        // replacing it.
        device.RenderState.SourceBlend = Blend.One;
        device.RenderState.DestinationBlend = Blend.One;

        // Because quads were built tile by tile, this count draws the quads of the first aCount
        // tiles.
        sampler.DrawQuads(aCount * segmentsX * segmentsY);

        effect.CurrentTechnique.Passes[0].End();
        effect.End();

        device.RenderState.AlphaBlendEnable = false;

        return tilePass.RenderTiles((TextureSurface)target, null, null);
    }
}
