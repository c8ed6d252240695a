using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Renders a surface into a new render target.
/// </summary>
public sealed class RenderTargetBuilder : TiledRenderTarget2
{
    public RenderTarget2D CreateRenderTarget(TextureSurface source)
    {
        return Apply(source, null, null, 1);
    }
}
