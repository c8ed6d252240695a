/*
 * A tiled render target whose effect is told the texture size once, at construction. Combine then
 * runs a chosen pass over three input surfaces through the base Apply method.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class PostProcessTarget : TiledRenderTarget2
{
    private EffectParameter textureSizeParameter;

    public PostProcessTarget(GraphicsDevice device, string effectName, SurfaceFormat format, int width, int height, int textureWidth, int textureHeight)
        : base(device, effectName, format, width, height, textureWidth, textureHeight)
    {
        // The parameter is looked up on the base class's effect and set as a Vector2 of the
        // texture width and height.
        textureSizeParameter = effect.Parameters[StringLookup.dun(-1634217651)];
        textureSizeParameter.SetValue(new Vector2(textureWidth, textureHeight));
    }

    public RenderTarget2D Combine(TextureSurface first, TextureSurface second, TextureSurface third, int pass)
    {
        return Apply(first, second, third, pass);
    }

    public int GetTileCount()
    {
        return TileCount;
    }
}
