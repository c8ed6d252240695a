/*
 * Sets up a tiled render pass whose effect draws many source regions into one packed target. The
 * constructor reads the effect's parameters, uploads the display-segment grid and a half-texel
 * size, and starts every tile with the full segment rectangle. UpdateRegions turns per-tile pixel
 * rectangles into packed coordinates through _computePackScale and uploads both corner arrays.
 * RenderFrame then runs the effect on a source for the given number of passes.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class TiledProjector : TiledRenderTarget2
{
    private EffectParameter displaySegmentsParameter;
    private EffectParameter segmentSizeParameter;
    private int packCount;
    private EffectParameter topLeftParameter;
    private EffectParameter bottomRightParameter;
    private Vector3[] topLeftCorners;
    private Vector3[] bottomRightCorners;

    public TiledProjector(GraphicsDevice graphicsDevice, string effectFile, SurfaceFormat format, int segmentsWidth, int segmentsHeight, int displaySegmentsWidth, int displaySegmentsHeight)
        : base(graphicsDevice, effectFile, format, segmentsWidth, segmentsHeight, displaySegmentsWidth, displaySegmentsHeight)
    {
        this.displaySegmentsParameter = this.effect.Parameters["displaySegmentsWH"];
        this.displaySegmentsParameter.SetValue(new Vector2((float)displaySegmentsWidth, (float)displaySegmentsHeight));
        this.segmentSizeParameter = this.effect.Parameters["segmentSize"];
        // This is half a texel of the whole packed width and height. For example, 64-pixel
        // segments in 4 columns give 0.5 / 256.
        this.segmentSizeParameter.SetValue(new Vector2(0.5f / (float)(segmentsWidth * displaySegmentsWidth), 0.5f / (float)(segmentsHeight * displaySegmentsHeight)));
        this.packCount = this.effect.Parameters["numPacks"].GetValueInt32();
        this.topLeftParameter = this.effect.Parameters["setValue2_array5"];
        this.topLeftParameter.SetArrayRange(0, TileCount);
        this.topLeftCorners = new Vector3[TileCount];
        this.bottomRightParameter = this.effect.Parameters["setValue2_array4"];
        this.bottomRightParameter.SetArrayRange(0, TileCount);
        this.bottomRightCorners = new Vector3[TileCount];
        // Assumes TileCount is at least displaySegmentsWidth × displaySegmentsHeight, since the
        // loop indexes up to that product.
        Rectangle[] displaySegRect = new Rectangle[TileCount];
        for (int y = 0; y < displaySegmentsHeight; ++y)
        {
            for (int x = 0; x < displaySegmentsWidth; ++x)
            {
                int index = y * displaySegmentsWidth + x;
                displaySegRect[index].X = 0;
                displaySegRect[index].Y = 0;
                displaySegRect[index].Width = segmentsWidth;
                displaySegRect[index].Height = segmentsHeight;
            }
        }
        this.UpdateRegions(displaySegRect, TileCount);
    }

    /// <summary>
    /// Tiles at or beyond numDisplaySegments keep their earlier corners, and only the first
    /// numDisplaySegments entries are uploaded. displaySegRect needs at least that many entries, in
    /// row-major grid order.
    /// </summary>
    public void UpdateRegions(Rectangle[] displaySegRect, int numDisplaySegments)
    {
        for (int y = 0; y < this.TileRows; ++y)
        {
            for (int x = 0; x < this.TileColumns; ++x)
            {
                int i = y * this.TileColumns + x;
                if (i < numDisplaySegments)
                {
                    // Top-left and bottom-right are mapped separately. Right and Bottom lie one
                    // past the last pixel, so they give the far edges of the tile.
                    this.topLeftCorners[i] = this._computePackScale(displaySegRect[i].Left, displaySegRect[i].Top, x, y);
                    this.bottomRightCorners[i] = this._computePackScale(displaySegRect[i].Right, displaySegRect[i].Bottom, x, y);
                }
            }
        }

        this.topLeftParameter.SetArrayRange(0, numDisplaySegments);
        this.topLeftParameter.SetValue(this.topLeftCorners);
        this.bottomRightParameter.SetArrayRange(0, numDisplaySegments);
        this.bottomRightParameter.SetValue(this.bottomRightCorners);
    }

    /// <summary>
    /// Maps a pixel inside tile (x, y) onto the whole tiled target. X and Y run 0..1 across all
    /// tiles. Z maps pixelX into -1..1, shifted by half a pixel. For example, SourceWidth 64,
    /// TileColumns 4, pixelX 32, x 1 gives X = (32 + 64) / 256 = 0.375 and Z = 0 - 0.015625.
    /// </summary>
    private Vector3 _computePackScale(int pixelX, int pixelY, int displayVertPackX, int displayVertPackY)
    {
        Vector3 result = new Vector3();
        result.X = (float)(pixelX + displayVertPackX * this.SourceWidth) / (float)(this.SourceWidth * this.TileColumns);
        result.Y = (float)(pixelY + displayVertPackY * this.SourceHeight) / (float)(this.SourceHeight * this.TileRows);
        float halfWidth = (float)this.SourceWidth / 2.0f;
        float halfPixelOffset = -0.5f / halfWidth;
        result.Z = (pixelX - halfWidth) / halfWidth + halfPixelOffset;
        return result;
    }

    /// <summary>
    /// Runs the base effect on source for numPasses passes, with both remaining inputs null.
    /// </summary>
    public RenderTarget2D RenderFrame(TextureSurface source, int numPasses)
    {
        return this.Apply(source, null, null, numPasses);
    }
}
