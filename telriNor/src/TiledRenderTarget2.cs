/*
 * Sums image tiles into a compact target with additive blending. A grid of colCount by rowCount
 * source images, each inWidth by inHeight, is cut into pieces no wider than the target and
 * GetTileStep rows high, with one quad per piece. Every piece of a tile is drawn at X 0 in that
 * tile's own row band, so the pieces overlap and their texels add up.
 */
using System;
using System.Linq;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public class TiledRenderTarget2 : PostProcessEffect {
    const int MaxRenderTargetWidth = 2048;
    int renderTargetWidth;
    int tilexCount, tileyCount;

    EffectParameter Texture1Parameter, Texture2Parameter, Texture3Parameter;
    protected int TileColumns;
    protected int TileRows;
    protected int SourceWidth;
    protected int SourceHeight;

    protected int TileCount;

    protected TiledRenderTarget2(GraphicsDevice graphics, string effectFile, SurfaceFormat format, int inWidth, int inHeight, int colCount, int rowCount)
        : base(graphics, effectFile, format, Math.Min(inWidth, MaxRenderTargetWidth), colCount * rowCount) {

        // The target was requested at min(inWidth, 2048) wide, and that width sets how wide each
        // horizontal piece is.
        renderTargetWidth = target.Width;
        TileColumns = colCount;
        TileRows = rowCount;
        SourceWidth = inWidth;
        SourceHeight = inHeight;
        TileCount = colCount * rowCount;

        Texture1Parameter = effect.Parameters[StringLookup.LoadString(-1634237601)];
        Texture2Parameter = effect.Parameters[StringLookup.LoadString(-1634237534)];
        Texture3Parameter = effect.Parameters[StringLookup.LoadString(-1634237527)];

        // Example: an inWidth of 3000 with a 2048-wide target gives 2 horizontal pieces, and an
        // inHeight of 4 with a step of 1 gives 4 vertical pieces, so each tile has 8 quads.
        tilexCount = (int)Math.Ceiling((double)inWidth / (double)renderTargetWidth);
        tileyCount = (int)Math.Ceiling((double)inHeight / (double)GetTileStep());
        sampler = new QuadRenderer(graphics, target.Width, target.Height, tilexCount * tileyCount * colCount * rowCount);
        Rectangle OutSubImages = new Rectangle(0, 0, 0, 0);
        Rectangle InSubImages = new Rectangle(0, 0, 0, 0);
        int index = 0;
        Rectangle image = new Rectangle(0, 0, inWidth, inHeight);
        for (int y = 0; y < rowCount; y++) {
            for (int x = 0; x < colCount; x++) {
                image.X = x * inWidth;
                image.Y = y * inHeight;

                int tileIndex = y * colCount + x;

                // Each tile writes to its own band of rows; X is never changed from 0, so all
                // pieces of a tile land in the same place.
                OutSubImages.Y = tileIndex * GetTileStep();

                for (int xs = 0; xs < tilexCount; xs++) {
                    InSubImages.X = inWidth * x + renderTargetWidth * xs;
                    InSubImages.Width = renderTargetWidth;
                    // The last piece is clipped to the tile's edge: in the example, the second
                    // piece of tile 0 starts at 2048 and is cut to 952 wide.
                    if (InSubImages.Right > image.Right)
                        InSubImages.Width = image.Right - InSubImages.X;
                    for (int ys = 0; ys < tileyCount; ys++) {
                        InSubImages.Y = inHeight * y + GetTileStep() * ys;
                        InSubImages.Height = GetTileStep();
                        if (InSubImages.Bottom > image.Bottom)
                            InSubImages.Height = image.Bottom - InSubImages.Y;

                        OutSubImages.Width = InSubImages.Width;
                        OutSubImages.Height = InSubImages.Height;
                        
                        sampler.FillQuad(inWidth * colCount, inHeight * rowCount, 
                            OutSubImages, InSubImages, index, tileIndex);

                        // Quads are numbered tile by tile, so the first count tiles occupy the
                        // first count * tilexCount * tileyCount quads.
                        index++;
                    }
                }
            }
        }
        sampler.CreateBuffers();
    }
    public int GetTileStep() { 
        return 1; 
    }
    protected RenderTarget2D Apply(TextureSurface source1, TextureSurface source2, TextureSurface source3, int count) {
        return ApplyTiles(source1, source2, source3, count, true);
    }
    protected RenderTarget2D ApplyTiles(TextureSurface source1, TextureSurface source2, TextureSurface source3, int count, bool clear) {
        BindTarget();
        if (clear)
            device.Clear(ClearOptions.Target, Color.TransparentBlack, 1, 0);

        Texture1Parameter.SetValue((Texture2D)source1);

        if (Texture2Parameter != null)
            Texture2Parameter.SetValue((Texture2D)source2);

        if (Texture3Parameter != null)
            Texture3Parameter.SetValue((Texture2D)source3);
        
        effect.Begin();
        effect.CurrentTechnique.Passes[0].Begin();

        // One + One blending makes overlapping pieces sum rather than overwrite each other.
        device.RenderState.AlphaBlendEnable = true;
        device.RenderState.AlphaBlendOperation = BlendFunction.Add;
        device.RenderState.SourceBlend = Blend.One;
        device.RenderState.DestinationBlend = Blend.One;

        sampler.DrawQuads(count * tilexCount * tileyCount);

        effect.CurrentTechnique.Passes[0].End();
        effect.End();

        // Only alpha blending is switched back off; the blend operation and factors stay as set
        // above.
        device.RenderState.AlphaBlendEnable = false;
        
        return target;
    }
}
