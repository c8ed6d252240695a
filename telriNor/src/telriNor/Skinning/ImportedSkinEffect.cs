/*
 * Typed parameter holder for a skinning effect driven by a transforms texture, bone count and
 * character scale, with lighting, alpha and a material texture. It is constructed the same way as
 * the batch rendering effect.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace telriNor.Skinning
{
  public class ImportedSkinEffect : Effect
  {
    /// <summary>
    /// The base constructor builds on the source effect's device and effect, then the instance
    /// passes itself to BindParameters.
    /// </summary>
    public ImportedSkinEffect(Effect source) : base(source.GraphicsDevice, source)
    {
      telriNor.XnaIntegration.EffectParameterWrapper.BindParameters(this, this);
    }

    public EffectFloatParameter BonesCount;
    public EffectFloatParameter CharacterScale;
    public Texture2DParameterWrapper TransformsTexture;

    public MatrixParameterWrapper WorldViewProjection;
    public MatrixParameterWrapper WorldInverseTranspose;
    public EffectFloatParameter Alpha;

    public Vector3ParameterWrapper LightPosition;

    public ColorParameterWrapper DiffuseLightColor;
    public ColorParameterWrapper AmbientLightColor;

    public Texture2DParameterWrapper MaterialTexture;
  }
}
