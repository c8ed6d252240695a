using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Renders a surface into a new render target.
/// </summary>
public sealed class RenderTargetBuilder : TiledRenderTarget2
{
    public RenderTargetBuilder(GraphicsDevice device, string effectName, SurfaceFormat format, int width, int height)
        : base(device, effectName, format, width, height, 1, 1)
    {
    }

    public RenderTarget2D CreateRenderTarget(TextureSurface source)
    {
        return Apply(source, null, null, 1);
    }
}
