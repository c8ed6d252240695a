/*
 * Marks the bright pixels of a source texture by drawing one small circle per bright pixel into
 * the render target that the base effect owns. The constructor builds the circle once and caches
 * the shader's offset parameter. RenderBrightSpots then reads the source back to the CPU and, for
 * each pixel that passes the test, moves the shared circle by setting that parameter before each
 * draw.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

internal sealed class BrightSpotRenderer : PostProcessEffect
{
    protected CircleDrawer splatter;

    protected EffectParameter SpotOffsetParameter;

    public BrightSpotRenderer(GraphicsDevice graphicsDevice, int width, int height)
        : base(graphicsDevice, typeof(BrightSpotRenderer).Name, SurfaceFormat.Color, width, height)
    {
        // One circle is built here and reused for every spot; between draws only the offset
        // parameter changes.
        splatter = new CircleDrawer(graphicsDevice, 0.25f, 60);
        SpotOffsetParameter = effect.Parameters[StringLookup.LoadString(-1634235023)];
    }

    public Texture2D RenderBrightSpots(Texture2D source)
    {
        device.SetRenderTarget(0, target);
        device.Clear(Color.Black);
        // The array is sized from bounds, so the source is expected to match bounds in size and to
        // hold Color data.
        Color[] array = new Color[bounds.Width * bounds.Height];
        source.GetData(array);
        Vector2 vector = new Vector2(0f, 0f);
        for (int i = 0; i < bounds.Height; i++)
        {
            for (int j = 0; j < bounds.Width; j++)
            {
                // Only the red channel is tested.
                if (array[i * bounds.Width + j].R > 200)
                {
                    float halfWidth = bounds.Width / 2;
                    float halfHeight = bounds.Height / 2;
                    // This maps a pixel to clip space. With a width of 640, halfWidth is 320, so
                    // column 0 gives -1 and column 320 gives 0. Y is flipped, so row 0 maps to +1.
                    vector.X = 1f * (j - halfWidth) / halfWidth;
                    vector.Y = 1f * (halfHeight - i) / halfHeight;
                    float halfPixelX = 1f / (float)bounds.Width;
                    float halfPixelY = 1f / (float)bounds.Height;
                    // Clip space spans 2 units, so 1/Width is half a pixel there; the spot moves
                    // half a pixel left and down.
                    vector.X -= halfPixelX;
                    vector.Y -= halfPixelY;
                    SpotOffsetParameter.SetValue(vector);
                    splatter.Draw(effect);
                }
            }
        }
        // The target is unbound before its texture is read.
        device.SetRenderTarget(0, null);
        Texture2D texture = target.GetTexture();
        device.SetRenderTarget(0, null);
        return texture;
    }
}
