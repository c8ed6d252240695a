/*
 * Binds a position texture and a normal texture to the effect's two world texture parameters, then
 * runs the post-process pass with the position texture as its source.
 */
using Microsoft.Xna.Framework.Graphics;

public sealed class TextureBlendEffect2 : PostProcessEffect
{
	protected EffectParameter BaseTextureParameter;
	protected EffectParameter OverlayTextureParameter;

	public TextureBlendEffect2(GraphicsDevice graphicsDevice, string effectName, SurfaceFormat format, int width, int height)
		: base(graphicsDevice, effectName, format, width, height)
	{
		BaseTextureParameter = effect.Parameters["WorldPositionTexture"];
		OverlayTextureParameter = effect.Parameters["WorldNormalTexture"];
	}

	public Texture2D ApplyTextures(Texture2D posRT, Texture2D normalRT)
	{
		BaseTextureParameter.SetValue(posRT);
		OverlayTextureParameter.SetValue(normalRT);

		// The cast requires posRT to be a TextureSurface; any other Texture2D throws
		// InvalidCastException.
		return ProcessSource((TextureSurface)posRT);
	}
}
