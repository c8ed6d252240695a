/*
 * Typed parameter holder for a skinning and morphing shader: bone transforms and morphs, morph
 * weights with a morph targets texture, a color palette, world and light matrices, light colours,
 * and background and foreground textures.
 */
using Microsoft.Xna.Framework.Graphics;
using Microsoft.Xna.Framework;

namespace telriNor.Skinning
{
  public class SkinningEffect : Effect
  {
    public EffectFloatParameter Alpha;

    /// <summary>
    /// Each Max-prefixed int parameter pairs with an array parameter: palette size, morph target
    /// count, and bone count for both bone arrays.
    /// </summary>
    public IntEffectParameter MaxColorPaletteSize;
    public EffectParameter ColorPalette;

    public IntEffectParameter MaxMorphTargets;
    public EffectParameter MorphWeights;

    public IntEffectParameter MaxBones;
    public EffectParameter BoneTransforms;
    public EffectParameter BoneMorphs;

    public MatrixParameterWrapper WorldViewProjection;
    public MatrixParameterWrapper WorldInverseTranspose;
    public MatrixParameterWrapper WorldViewToLightProjection;

    public Vector3ParameterWrapper InverseLightDirection;

    public ColorParameterWrapper LightColor;
    public ColorParameterWrapper AmbientLightColor;

    public Texture2DParameterWrapper MorphTargetsTexture;

    public Texture2DParameterWrapper BackgroundTexture;
    public Texture2DParameterWrapper ForegroundTexture;

    /// <summary>
    /// Techniques come in pairs: skinned and morphable, each with an XOR counterpart.
    /// </summary>
    public EffectTechnique SkinnedTechnique;
    public EffectTechnique MorphableTechnique;

    public EffectTechnique XORTechnique;
    public EffectTechnique MorphableXORTechnique;
  }
}
