using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;

/// <summary>
/// Provides an effect pass that binds its source texture to the effect, and a blended draw.
/// </summary>
public class EffectPass2 : PostProcessEffect
{
    #region Fields (1)

    /// <summary>
    /// The source texture parameter
    /// </summary>
    protected EffectParameter textureParameter;

    #endregion Fields

    #region Constructors (1)

    /// <summary>
    /// Initializes a new instance of the <see cref="EffectPass2"/> class.
    /// </summary>
    /// <param name="device">The device.</param>
    /// <param name="vertexShader">The vertex shader.</param>
    /// <param name="format">The format.</param>
    /// <param name="screenWidth">Width of the screen.</param>
    /// <param name="screenHeight">Height of the screen.</param>
    public EffectPass2(GraphicsDevice device, string vertexShader, SurfaceFormat format, int screenWidth, int screenHeight)
        : base(device, vertexShader, format, screenWidth, screenHeight)
    {
        // Looked up once. Every Apply and ProcessTextureRegion call binds its source through it.
        textureParameter = effect.Parameters[StringLookup.LoadString(-1634237601)];
    }

    #endregion Constructors

    #region Methods (3)

    /// <summary>
    /// Renders the texture.
    /// </summary>
    /// <param name="texture">The texture.</param>
    /// <returns>The texture after rendering</returns>
    public virtual Texture2D Apply(Texture2D texture)
    {
        // Bind before processing so the draw samples this texture. The cast throws if the texture
        // is not a TextureSurface.
        textureParameter.SetValue(texture);

        return ProcessSource((TextureSurface)texture);
    }

    /// <summary>
    /// Binds the mask texture, the effect's second texture input.
    /// </summary>
    public void SetMask(Texture2D mask)
    {
        effect.Parameters[StringLookup.LoadString(-1634237534)].SetValue(mask);
    }

    /// <summary>
    /// Renders the texture for the given regions.
    /// </summary>
    /// <param name="texture">The texture.</param>
    /// <param name="texView">The tex view.</param>
    /// <param name="renderView">The render view.</param>
    /// <returns>The texture after rendering</returns>
    public virtual Texture2D ProcessTextureRegion(Texture2D texture, Rectangle texView, Rectangle renderView)
    {
        textureParameter.SetValue(texture);

        return ProcessSourceRegion((TextureSurface)texture, texView, renderView);
    }

    /// <summary>
    /// Draws the texture to the target with additive blending.
    /// </summary>
    /// <param name="texture">The texture.</param>
    /// <param name="target">The target.</param>
    /// <param name="texView">The tex view.</param>
    /// <param name="renderView">The render view.</param>
    public void DrawAdditive(TextureSurface texture, RenderTarget2D target, Rectangle texView, Rectangle renderView)
    {
        // Source and destination factors of One with Add sum the colours: 0.3 over 0.5 gives 0.8,
        // and alpha plays no part in the weighting.
        device.RenderState.AlphaBlendEnable = true;
        device.RenderState.AlphaBlendOperation = BlendFunction.Add;
        device.RenderState.SourceBlend = Blend.One;
        device.RenderState.DestinationBlend = Blend.One;

        ProcessToTarget(texture, target, texView, renderView);

        // Only AlphaBlendEnable is reset. The operation and factors stay at One, One and Add for
        // later draws that enable blending.
        device.RenderState.AlphaBlendEnable = false;
    }

    #endregion Methods
}
