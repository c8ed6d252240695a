using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace telriNor.Skinning
{
  /// <summary>
  /// Holds handles to the parameters of the shader for imported skinned characters.
  /// </summary>
  public class ImportedSkinEffect : Effect
  {
    public ImportedSkinEffect(Effect source) : base(source.GraphicsDevice, source)
    {
      telriNor.XnaIntegration.EffectParameterWrapper.BindParameters(this, this);
    }

    /// <summary>
    /// Bone transforms are supplied through TransformsTexture, and BonesCount is their count.
    /// </summary>
    public EffectFloatParameter BonesCount;
    public EffectFloatParameter CharacterScale;
    public Texture2D2 TransformsTexture;

    public Matrix2 WorldViewProjection;
    public Matrix2 WorldInverseTranspose;
    public EffectFloatParameter Alpha;

    public Vector32 LightPosition;

    public Color2 DiffuseLightColor;
    public Color2 AmbientLightColor;

    public Texture2D2 MaterialTexture;
  }
}
