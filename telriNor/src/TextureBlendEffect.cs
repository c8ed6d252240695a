/*
 * Binds three textures to a shader's texture parameters and runs the base post-process pass. The
 * pass covers either the whole first texture or given source and target regions. In both methods
 * the first texture is also the pass's source surface.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

public sealed class TextureBlendEffect : PostProcessEffect
{
    protected EffectParameter FirstTextureParameter;

    protected EffectParameter SecondTextureParameter;

    protected EffectParameter ThirdTextureParameter;

    public TextureBlendEffect(GraphicsDevice graphicsDevice, string effectName, SurfaceFormat format, int width, int height)
        : base(graphicsDevice, effectName, format, width, height)
    {
        FirstTextureParameter = effect.Parameters[StringLookup.LoadString(-1634237601)];
        SecondTextureParameter = effect.Parameters[StringLookup.LoadString(-1634237534)];
        ThirdTextureParameter = effect.Parameters[StringLookup.LoadString(-1634237527)];
    }

    public Texture2D Blend(Texture2D first, Texture2D second, Texture2D third)
    {
        // All three parameters are set before the pass, so the draw sees the textures from this
        // call.
        FirstTextureParameter.SetValue(first);
        SecondTextureParameter.SetValue(second);
        ThirdTextureParameter.SetValue(third);
        return ProcessSource((TextureSurface)first);
    }

    public Texture2D BlendRegion(Texture2D first, Texture2D second, Texture2D third, Rectangle sourceRegion, Rectangle targetRegion)
    {
        FirstTextureParameter.SetValue(first);
        SecondTextureParameter.SetValue(second);
        ThirdTextureParameter.SetValue(third);
        // Both regions are passed through unchanged, so the source area and the target area can
        // differ.
        return ProcessSourceRegion((TextureSurface)first, sourceRegion, targetRegion);
    }
}
